/*
 * Recognises plates with the ZALVINIA engine, optionally cropping each image to a configured
 * window first. The constructor installs the product key, enables only the configured countries,
 * creates the processor and computes the window for the configured resolution. RecognPlate decodes
 * the image bytes and crops them through CropBitmap, which rescales the window when the bitmap
 * size differs. It then converts to 24-bit RGB, passes the image to the processor and keeps the
 * most confident candidate whose length fits. The crop fields use -1 for no window, and they and
 * the processor are accessed under oLock.
 */
using System;
using System.Collections.Generic;
using SPZCommons;
using ZALVINIA.LprEngine;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SPZServerSerivce
{
    /// <summary>
    /// Plate reader on the ZALVINIA engine; serves as the fallback for RecogParking and can crop to a
    /// configured window before analysing.
    /// </summary>
    internal class RecognZalviniaLpr : RecognEngine
    {
        private string strKey;
        private ITalvoTor m_lpr;
        public LprSettings m_settings;
        private IProcessor proc = null;
        /// <summary>
        /// Resolution the crop window was computed for, followed by the window itself in pixels. A
        /// -1 in any of them means no usable window, and RecognPlate or CropBitmap then skips
        /// cropping.
        /// </summary>
        int resX = -1;
        int resY = -1;
        int x = -1;
        int y = -1;
        int h = -1;
        int w = -1;

        /// <summary>
        /// Serialises calls to the shared processor and to the crop window.
        /// </summary>
        object oLock = new object();
        public override void DeleteEngine()
        {
            try
            { }
            catch (Exception)
            {
                throw;
            }
        }

        public override void InitEngine(int resX, int resY)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Any exception during setup is logged and leaves the remaining steps undone. If it
        /// happens before createProcessor, proc stays null and every RecognPlate call returns
        /// false.
        /// </summary>
        public RecognZalviniaLpr(EngineSettings settings)
        {
            try
            {
                if (settings.m_engineType != (int)ESPZEngineVersion.eZALVINIALpr)
                {
                    settings = new LprSettings();
                }
                m_settings = (LprSettings)settings;
                m_lpr = TalvoTor.Setup();
                    strKey = @"<?xml version=``1.0`` encoding=``UTF-8``?>
<license>
  <e k=``PRODUCT`` v=``SimpleLPR`` />
  <e k=``CITY`` v=``Sample City`` />
  <e k=``COMPANY`` v=``Example Company`` />
  <e k=``COUNTRY`` v=``Slovakia`` />
  <e k=``EMAIL`` v=``licensing@company.example`` />
  <e k=``ENCODING`` v=``UTF8`` />
  <e k=``FIRSTNAME`` v=``Jane`` />
  <e k=``ISO_CODE`` v=``SK`` />
  <e k=``LANGUAGE_ID`` v=``18`` />
  <e k=``LASTNAME`` v=``Doe`` />
  <e k=``NLALLOW`` v=``NO`` />
  <e k=``PHONE`` v=``000/00/0000000`` />
  <e k=``PRODUCT_ID`` v=``PRODUCT_ID_PLACEHOLDER`` />
  <e k=``PURCHASE_DATE`` v=``10/01/2012`` />
  <e k=``PURCHASE_ID`` v=``PURCHASE_ID_PLACEHOLDER`` />
  <e k=``QUANTITY`` v=``1`` />
  <e k=``REG_NAME`` v=``Example Company`` />
  <e k=``RUNNING_NO`` v=``1`` />
  <e k=``STREET`` v=``Sample Street 1`` />
  <e k=``ZIP`` v=``00000`` />
  <b v=``LICENSE_SIGNATURE_PLACEHOLDER_1`` />
  <b v=``LICENSE_SIGNATURE_PLACEHOLDER_2`` />
  <b v=``LICENSE_SIGNATURE_PLACEHOLDER_3`` />
</license>";
                    // The key text uses doubled backticks as quote marks, and they become double
                    // quotes before the text is encoded as UTF-8 and handed to the engine.
                    var doub = new string('`', 2);
                    strKey = strKey.Replace(doub, "\"");
                    byte[] tmpKey = System.Text.Encoding.UTF8.GetBytes(strKey);
                    m_lpr.set_productKey(tmpKey);
                var tmp = "";
                // The first loop clears every country weight so that only the configured countries
                // are enabled.
                for (uint k = 0; k < m_lpr.numSupportedCountries; k++)
                {
                    // A failure for one country is logged and the loop moves on to the next index.
                    try
                    {
                        var wTmp = m_lpr.get_countryWeight(k);
                        m_lpr.set_countryWeight(k, 0.0f);
                        var nTmp = m_lpr.get_countryCode(k);
                        tmp += k + " - " + nTmp;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex, "");
                    }
                }

                // With no configured countries every weight stays at 0.0.
                if (m_settings.Countries.Count != 0)
                {
                    // Each listed country gets weight 1.0.
                    foreach (var country in m_settings.Countries)
                    {
                        try
                        {
                            // Keys are engine country indices, and a key that fails to parse is
                            // logged and skipped.
                            uint countryIndex = uint.Parse(country.Key.ToString());
                            m_lpr.set_countryWeight(countryIndex, 1.0f);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(ex, "");
                        }

                    }
                }
                // Runs after all weights are set and before the processor is created.
                m_lpr.realizeCountryWeights();
                proc = m_lpr.createProcessor();
                // The window is computed at scale 1 for the configured resolution, so images of
                // exactly ImageX by ImageY are cropped without recomputing it.
                resX = m_settings.ImageX;
                resY = m_settings.ImageY;
                ComputeArea(1, 1);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }

        /// <summary>
        /// Records the new resolution and rescales the window from the configured one. Example:
        /// ImageX 800, ImageY 600 and a 1600x1200 bitmap give scales 2.0 and 2.0.
        /// </summary>
        private void ChangeArea(int rX, int rY)
        {
            try
            {
                resX = rX;
                resY = rY;
                double actualDx = (double)rX / m_settings.ImageX;
                double actualDy = (double)rY / m_settings.ImageY;
                ComputeArea(actualDx, actualDy);
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Window holds four x,y points separated by semicolons. The origin is the first point, the
        /// width runs to the second point's x and the height to the third point's y, each scaled
        /// before subtracting. Example: "100,50;500,50;500,250;100,250" at scale 2 gives x 200, y
        /// 100, w 800, h 400. A wrong point count, malformed point or parse error sets every field
        /// to -1, including resX and resY, which turns cropping off.
        /// </summary>
        public void ComputeArea(double scaleX, double scaleY)
        {
            try
            {
                string[] window = m_settings.Window.Split(';');
                if (window.Length == 4)
                {
                    string[] menej1 = window[0].Split(',');
                    string[] vacsie1 = window[1].Split(',');
                    string[] vacsie2 = window[2].Split(',');
                    string[] menej2 = window[2].Split(',');
                    if (menej1.Length == 2 && vacsie1.Length == 2 && vacsie2.Length == 2 && menej2.Length == 2)
                    {
                        x = int.Parse(menej1[0]);
                        x = (int)(x * scaleX);
                        y = int.Parse(menej1[1]);
                        y = (int)(y * scaleY);

                        w = int.Parse(vacsie1[0]);
                        w = (int)(w * scaleX);
                        w -= x;


                        h = int.Parse(menej2[1]);
                        h = (int)(h * scaleY);
                        h -= y;
                    }
                    else
                    {
                        x = -1;
                        y = -1;
                        w = -1;
                        h = -1;
                        resX = -1;
                        resY = -1;
                    }
                }
                else
                {
                    x = -1;
                    y = -1;
                    w = -1;
                    h = -1;
                    resX = -1;
                    resY = -1;
                }

            }
            catch
            {
                x = -1;
                y = -1;
                w = -1;
                h = -1;
                resX = -1;
                resY = -1;
            }
        }
        /// <summary>
        /// Returns the input itself when there is no window, and otherwise a new bitmap holding the
        /// window region, after a size change has recomputed the window. A window reaching beyond
        /// the bitmap makes Clone throw, which RecognPlate logs and reports as false.
        /// </summary>
        Bitmap CropBitmap(Bitmap bitmap)
        {
            if (x == -1 || y == -1 || w == -1 || h == -1)
            {
                return bitmap;
            }
            if (bitmap.Height != resY || bitmap.Width != resX)
            {
                ChangeArea(bitmap.Width, bitmap.Height);
            }
            var cropRect = new Rectangle(x, y, w, h);
            using (var copy = new Bitmap(bitmap))
            {
                return copy.Clone(cropRect, bitmap.PixelFormat);
            }

        }
        /// <summary>
        /// Returns false for missing bytes, no processor, a null result list or any exception. It
        /// returns true when the processor gave at least one candidate, even if none passed the
        /// length filter.
        /// </summary>
        public override bool RecognPlate(ref PlateInfo plateInfo)
        {
            bool rtn = false;
            MemoryStream mem = null;
            Bitmap img = null, cropped = null, rgb = null;
            try
            {

                if (plateInfo.m_byteImg == null)
                    return rtn;
                mem = new MemoryStream(plateInfo.m_byteImg);
                img = cropped = new Bitmap(mem);
                // Cropping runs under the lock because CropBitmap may rewrite the shared window
                // fields.
                lock (oLock)
                {
                    if (resX != -1 && resY != -1)
                        cropped = CropBitmap(img);
                }
                // Get24bppRgb returns a new bitmap, or its input when conversion throws, so rgb
                // may be the same object as cropped.
                rgb = Get24bppRgb(cropped);
                if (proc == null)
                {
                    return rtn;
                }

                List<Candidate> results;

                lock (oLock)
                {
                    results = proc.analyze(rgb, 120);
                }
                if (results == null)
                    return rtn;

                // A candidate replaces the current choice when its confidence is at least the best
                // so far and its length lies within MinLength and MaxLength, so ties go to the
                // later one. Example: with lengths 5 to 8, "AB1" at 0.9 is skipped and "AB123CD"
                // at 0.873 is kept with confidence 87. The length test counts spaces, which are
                // stripped only afterwards.
                var bestConfidence = -1.0;
                rtn = results.Count() != 0;
                foreach (var candidate in results)
                {
                    if (candidate.confidence < bestConfidence)
                        continue;
                    if (candidate.text.Length < m_settings.MinLength || candidate.text.Length > m_settings.MaxLength)
                        continue;
                    bestConfidence = candidate.confidence;
                    plateInfo.m_plate = candidate.text.Replace(" ", "");
                    plateInfo.m_confidence = Math.Truncate(bestConfidence * 100);
                    plateInfo.m_country_str = candidate.country;
                    // The region is the box of the single most confident element, written as
                    // Top,Left,Right,Bottom. An empty element list makes Aggregate throw, which
                    // ends recognition with false.
                    var coord = candidate.elements.Aggregate((i1, i2) => i1.confidence > i2.confidence ? i1 : i2).bbox;

                    plateInfo.m_region = coord.Top + "," + coord.Left + "," + coord.Right + "," + coord.Bottom;

                    var pos = new Rectangle();
                    if (candidate.elements != null)
                    {
                        pos = candidate.elements.ElementAt(0).bbox;
                        foreach (var l in candidate.elements)
                        {
                            if (pos.X > l.bbox.X)
                                pos.X = l.bbox.X;
                            if (pos.Y > l.bbox.Y)
                                pos.Y = l.bbox.Y;
                            if (pos.Right < l.bbox.Right)
                                pos.Width = l.bbox.Right - pos.X;
                            if (pos.Bottom < l.bbox.Bottom)
                                pos.Height = l.bbox.Bottom - pos.Y;


                        }


                    }
                    pos.Y = (pos.Y > 10 ? pos.Y - 10 : 0);
                    pos.X = (pos.X > 10 ? pos.X - 10 : 0);
                    pos.Width = pos.X + pos.Width > rgb.Width - 20 ? rgb.Width : pos.Width + 20;
                    pos.Height = pos.Y + pos.Height > rgb.Height - 20 ? rgb.Height : pos.Height + 20;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                rtn = false;
            }
            finally
            {
                // Each step may return its input, so only distinct bitmaps are disposed.
                if (rgb != cropped)
                    rgb?.Dispose();
                if (cropped != img)
                    cropped?.Dispose();
                // The bitmap decoded from the stream is disposed before the stream, which GDI+
                // requires to stay open for the bitmap's lifetime.
                img?.Dispose();
                mem?.Dispose();
            }
            return rtn;
        }


        /// <summary>
        /// Redraws the image onto a new 24-bit RGB bitmap of the same size, working from a copy. If
        /// any step throws, the original image is returned instead.
        /// </summary>
        private static Bitmap Get24bppRgb(Bitmap image)
        {
            try
            {
                using (var tmp = new Bitmap(image))
                {
                    var newImage = new Bitmap(tmp.Width, tmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                    using (Graphics gr = Graphics.FromImage(newImage))
                    {
                        gr.DrawImage(tmp, new Rectangle(0, 0, newImage.Width, newImage.Height));
                    }
                    return newImage;
                }
            }
            catch (Exception)
            {
                return image;
            }
        }
        /// <summary>
        /// Encodes an image to a byte array through ImageConverter.
        /// </summary>
        public static byte[] ImageToByte(Image img)
        {
            var converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }
    }
}
