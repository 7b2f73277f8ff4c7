/*
 * Reads a plate from one in-memory image with a fresh cParkingDigital engine per call. When no
 * plate text results, it falls back to the shared RecognZalviniaLpr reader. RecognPlate builds a
 * gxImage sized from the resolution string. SetCpdProp pushes the parking settings into the engine
 * and stores Dt2 in tim. CheckResult waits for results with timeouts derived from tim and hands
 * each one to GetResult. Both static fields are shared by every instance: tim follows the latest
 * SetCpdProp call, and the fallback runs only once InitEngine has created basic.
 */
using System;
using SPZCommons;
using cm;
using System.Drawing;
using gx;

namespace SPZServerSerivce
{
    /// <summary>
    /// Parking recognition engine that runs a cParkingDigital pass per image and, when it finds no
    /// plate, hands the image to the shared RecognZalviniaLpr reader.
    /// </summary>
    class RecogParking : RecognEngine
    {
        /// <summary>
        /// Shared fallback reader for all instances. It stays null until InitEngine reaches its
        /// creation, which CheckResult tolerates through its null-conditional call, and it is
        /// replaced on every InitEngine call.
        /// </summary>
        private static RecognZalviniaLpr basic;
        /// <summary>
        /// Dt2 parsed as an unsigned number by SetCpdProp and shared by all instances. CheckResult
        /// scales it into wait timeouts, so the timeout follows whichever instance configured an
        /// engine last.
        /// </summary>
        private static uint tim = 0;
        private ParkingSettings m_settings;
        public override void DeleteEngine()
        {
            try
            { }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// When the actual resolution differs from ImageX by ImageY, scales the Window string of
        /// four comma-separated integers x,y,w,h by the width and height ratios and writes it back
        /// into the settings. Example: 800x600 configured, 1600x600 actual and "10,20,100,50" give
        /// "20,20,200,50". Another part count leaves the window as is. A non-numeric part throws,
        /// and the exception is printed and also skips creating basic.
        /// </summary>
        public override void InitEngine(int resX, int resY)
        {
            try
            {
               
                if (resX != this.m_settings.ImageX || resY != this.m_settings.ImageY)
                {
                    // prepocitat na aktualne rozlisenie
                    double actualDx = (double)resX / m_settings.ImageX;
                    double actualDy = (double)resY / m_settings.ImageY;
                    int width = (int)(m_settings.ImageX * actualDx);
                    int height = (int)(m_settings.ImageY * actualDy);
                    string[] window = m_settings.Window.Split(',');
                    if (window.Length == 4)
                    {
                        int xTmp = int.Parse(window[0]);
                        int wTmp = int.Parse(window[2]);
                        int yTmp = int.Parse(window[1]);
                        int hTmp = int.Parse(window[3]);
                        xTmp = (int)(xTmp * actualDx);
                        yTmp = (int)(yTmp * actualDy);
                        wTmp = (int)(wTmp * actualDx);
                        hTmp = (int)(hTmp * actualDy);
                        m_settings.Window = string.Format("{0},{1},{2},{3}", xTmp, yTmp, wTmp, hTmp);
                    }
                }
                // The fallback reader gets default LprSettings, not values from the parking
                // settings.
                basic = new RecognZalviniaLpr(new LprSettings());
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        public RecogParking(EngineSettings settings)
        {
            try
            {
                // Settings for another engine type are replaced by defaults. If the cast still
                // fails, the exception is logged and m_settings stays null.
                if (settings.m_engineType != (int)ESPZEngineVersion.eParking)
                {
                    settings = new ParkingSettings();
                }
                m_settings = (ParkingSettings)settings;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }

        public override bool RecognPlate(ref PlateInfo plateInfo)
        {
            bool rtn = false;
            try
            {
                if (plateInfo.m_byteImg == null)
                    return false;

                // A new engine is built and configured for every image and released in the inner
                // finally, so no engine state carries over between calls.
                var CPD = new cm.cParkingDigital();

                SetCpdProp(ref CPD);

                var image = new gxImage("default");

                int width = 800;
                int height = 600;

                // Unless both parts of "WxH" parse, both fall back to 800x600.
                string[] resolution = plateInfo.m_resolution.Split('x');
                // int.TryParse sets its output to 0 when it fails, so both values are reset to
                // restore the defaults. For example, "1280x720" gives 1280 by 720, while "1280" or
                // "1280xabc" gives 800 by 600.
                if (resolution.Length != 2 || !int.TryParse(resolution[0], out width) || !int.TryParse(resolution[1], out height))
                {
                    width = 800;
                    height = 600;
                }
                image.Create(1, width, height, 0);

                image.LoadFromMem(plateInfo.m_byteImg, 0);
                try
                {
                    
                    // Start, AddImage and the result wait must run in this order; the engine is
                    // closed, and the image disposed, only after results are read, or after any of
                    // them throws.
                    CPD.Start();
                    CPD.AddImage(1, image);
                    rtn = CheckResult(ref CPD, plateInfo);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "");
                }
                finally
                {
                    CPD.Close();
                    CPD.Dispose();
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");

            }
            return rtn;
        }

        /// <summary>
        /// Passes each parking setting to the engine under its property path and logs it. Dt2 is
        /// also parsed into the static tim right after dt1 is set. If that parse throws, the
        /// exception is logged and none of the later properties reach the engine.
        /// </summary>
        private void SetCpdProp(ref cParkingDigital cpd)
        {
            try
            {
                cpd.SetProperty("trigger/dt1", m_settings.Dt1);
                tim = uint.Parse(m_settings.Dt2);
                Logger.Log("CPD dt1=" + m_settings.Dt1);
                cpd.SetProperty("trigger/n1", m_settings.N1); Logger.Log("CPD n1=" + m_settings.N1);
                cpd.SetProperty("trigger/dt2", m_settings.Dt2); Logger.Log("CPD dt2=" + m_settings.Dt2);
                cpd.SetProperty("trigger/n2", m_settings.N2); Logger.Log("CPD n2=" + m_settings.N2);
                cpd.SetProperty("recognize/maxplates", m_settings.MaxPlates); Logger.Log("CPD MaxPlates=" + m_settings.MaxPlates);
                cpd.SetProperty("recognize/name1", m_settings.EngineName); Logger.Log("CPD name1=" + m_settings.EngineName);
                cpd.SetProperty("recognize/name2", "-"); Logger.Log("CPD recognize/name2=" );
                cpd.SetProperty("recognize/mode", 0); Logger.Log("CPD mode 0");
                cpd.SetProperty("anpr1/size_min", m_settings.SizeMin); Logger.Log("CPD size_min=" + m_settings.SizeMin);
                cpd.SetProperty("anpr1/size", m_settings.Size); Logger.Log("CPD size=" + m_settings.Size);
                cpd.SetProperty("anpr1/size_max", m_settings.SizeMax); Logger.Log("CPD size_max=" + m_settings.SizeMax);
                cpd.SetProperty("anpr1/slope_min", m_settings.SlopeMin); Logger.Log("CPD m_slope_min=" + m_settings.SlopeMin);
                cpd.SetProperty("anpr1/slope", m_settings.Slope); Logger.Log("CPD m_slope=" + m_settings.Slope);
                cpd.SetProperty("anpr1/slope_max", m_settings.SlopeMax); Logger.Log("CPD m_slope_max=" + m_settings.SlopeMax);
                cpd.SetProperty("anpr1/slant_min", m_settings.SlantMin); Logger.Log("CPD m_slant_min=" + m_settings.SlantMin);
                cpd.SetProperty("anpr1/slant", m_settings.Slant); Logger.Log("CPD m_slant=" + m_settings.Slant);
                cpd.SetProperty("anpr1/slant_max", m_settings.SlantMax); Logger.Log("CPD m_slant_max=" + m_settings.SlantMax);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }

        /// <summary>
        /// Waits for engine results, feeds them to GetResult, then applies the fallback reader when
        /// the plate is still missing. An end-error status returns false before the inner try, so
        /// then neither the NoPlate default nor the fallback applies. The return value comes from
        /// the last GetResult call, or is false when none ran.
        /// </summary>
        public static bool CheckResult(ref cParkingDigital cpd, PlateInfo plateInfo)
        {
            CPD_END_STATUS status;
            bool rtn = false;


            // With Dt2 = 1000 the first wait is floor(1400.0) = 1400, and each later wait is
            // floor(1400 × 1.2) = 1680.
            uint timeout = (uint)Math.Floor(tim * 1.4);
            try
            {
                status = (CPD_END_STATUS)cpd.Status;
                Logger.Log(status.ToString());
                if (status == CPD_END_STATUS.CPD_END_ERROR)
                    return rtn;

                var result = new gxVariant();
                try
                {
                    cpd.GetResult(result, timeout);
                    while (true)
                    {
                        result._get_variant();
                        // Status 1 reads the result and finishes, status 2 reads it and waits for
                        // another, and statuses 3 and 4 finish with what has been read. Any other
                        // value simply waits again. A later result overwrites the PlateInfo fields
                        // written by an earlier one.
                        switch (cpd.Status)
                        {
                            case 1:
                                rtn = GetResult(ref cpd, result, ref plateInfo);
                                result.Dispose();
                                return rtn;
                            case 2:
                                rtn = GetResult(ref cpd, result, ref plateInfo);
                                result.Dispose();
                                break;
                            case 3:
                                result.Dispose();
                                return rtn;

                            case 4:
                                result.Dispose();
                                return rtn;
                        }

                        result.Dispose();
                        cpd.GetResult(result, (uint)Math.Floor(timeout * 1.2));
                    }
                }
                catch (gxException ex)
                {
                    // A gxException, such as a timed-out wait, ends the loop, and the plate state
                    // at that point still goes through the finally below.
                    Logger.Log("CPD timeout status = " + cpd.Status + " timout = " + timeout + "Plate = " + (plateInfo == null || plateInfo.m_plate == null ? "null" : plateInfo.m_plate) + Environment.NewLine + ex.Message);

                    if (ex.Message == "Function timed out [cpd] cpd_process: Query timed out." && plateInfo.m_plate == ServerCommon.NoPlate)
                        result.Dispose();
                }
                finally
                {

                    // Null, empty or whitespace text is normalised to NoPlate, which triggers the
                    // fallback, so timeouts also reach it. The fallback writes into the same
                    // PlateInfo but does not change rtn.
                    if (string.IsNullOrEmpty(plateInfo.m_plate))
                        plateInfo.m_plate = ServerCommon.NoPlate;

                    if (string.IsNullOrWhiteSpace(plateInfo.m_plate))
                        plateInfo.m_plate = ServerCommon.NoPlate;

                    if (plateInfo.m_plate == ServerCommon.NoPlate)
                    {
                        result.Dispose();
                        Logger.Log("NENASIEL L");
                        basic?.RecognPlate(ref plateInfo);
                        Logger.Log("B ?>>> " + plateInfo.m_plate);
                    }
                    result.Dispose();
                }
            }
            catch (gxException ex)
            {
                Logger.Log(ex, "");
            }


            return rtn;
        }
        /// <summary>
        /// Copies the text, type and frame of one result into plateInfo and returns true. It
        /// returns false on the first gxException, leaving fields already written in place. The
        /// frame runs from corner 1 to the farther of corners 2 and 3 horizontally and of corners 3
        /// and 4 vertically. Example: x1 100, x2 300, x3 290 give width 200.
        /// </summary>
        public static bool GetResult(ref cParkingDigital cpd, gxVariant result, ref PlateInfo plateInfo)
        {
            gxVariant variText = new gxVariant();
            gxVariant variPosition = new gxVariant();
            try
            {
                // Obtaining result item read as string
                cpd.GetResultItem(result, variText, "anpr/text");
                variText._get_variant();
                plateInfo.m_plate = variText.GetUnicode(64);
                variText.Dispose();

                cpd.GetResultItem(result, variText, "anpr/type");

                plateInfo.m_country_str = variText.GetUnicode(64);
                variText.Dispose();
                cpd.GetResultItem(result, variPosition, "anpr/frame");
                gxPG4 pg4;
                variPosition._get_variant();
                pg4 = variPosition.GetGxPG4();
                Rectangle frame;
                frame = new Rectangle();
                frame.X = pg4.x1;
                frame.Y = pg4.y1;
                frame.Width = pg4.x2 > pg4.x3 ? pg4.x2 - pg4.x1 : pg4.x3 - pg4.x1;
                frame.Height = pg4.y4 > pg4.y3 ? pg4.y4 - pg4.y1 : pg4.y3 - pg4.y1;
                plateInfo.m_rec = frame;
                variPosition.Dispose();

            }
            catch (gxException)
            {
                return false;
            }
            return true;
        }
    }
}
