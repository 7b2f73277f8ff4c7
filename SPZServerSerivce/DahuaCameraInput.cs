/*
 * Turns one camera event into a stored, relayed plate record. ProcessNewInput chooses the plate by
 * emergency mode: a plate passed in through img, one read from the camera, or an emergency marker.
 * It checks the plate in IsMinLenghtAcc, drops repeats of the same plate inside the
 * m_samePlateAfter window using PlateStack, and passes the rest to DoSave. DoSave lets the pairing
 * logic veto the plate, attaches a second image, decides the write action, stores the image and
 * record, and sends the TCP message. Its bool result and bpriority tell the caller whether, and on
 * which relay, to act.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SPZCommons;
namespace SPZServerSerivce
{
    class DahuaCameraInput : FreeFlowInput
    {
        /// <summary>
        /// Holds the plate passed in through img or read from the camera. It persists between
        /// calls, so the eNoEmerg and eGeneralCam paths reuse the last stored plate when img is
        /// null.
        /// </summary>
        public PlateInfo m_plateITC = new PlateInfo();
        public DahuaCameraInput(string inputName, ESPZEngineVersion engineVersion, EngineSettings engineSettings)
        : base(inputName, engineVersion, engineSettings)
        {
            // Starts disabled, so ProcessNewInput returns false until a real configuration
            // replaces m_inp.
            m_inp.m_type = ESPZInputType.eDisabled;
            m_lastPlate = new PlateInfo();
            m_bLastWasSave = false;
            m_bLastCount = 1;
        }
        public ItcCamera GetItcCamera()
        {
            return (ItcCamera) m_camera;
        }
        /// <summary>
        /// Returns true only when DoSave succeeds. A disabled input, a blocked repeat plate or any
        /// exception gives false, and bpriority is set inside DoSave from the driver record.
        /// </summary>
        public bool ProcessNewInput(int emergency, bool bmoreLogs, ref bool bpriority, bool bFolder = false, object img = null)
        {
            try
            {
                if (img != null)
                {
                    // The object passed as img must be a PlateInfo; anything else throws here, and
                    // the catch returns false.
                    m_plateITC = (PlateInfo)img;
                }
                if (m_inp.m_type == ESPZInputType.eDisabled)
                {
                    return false;//prazdny vstup je zbytocny seviditelne generuje stare
                }
                bool bSucc = false;
                DateTime actualTime = DateTime.Now;
                bool bNormalPicture = true;
                // With emergency and counting, the plate comes from the camera. If the camera
                // reported none, the engine recognises the image, and the recognised country is
                // used only when the camera gave none.
                if (emergency == (int)ESPZcamAemerg.eEmerg)
                {
                    PlateInfo plate = new PlateInfo();
                    if (m_inp.m_bDoCount)
                    {
                        plate = ((ItcCamera)m_camera).GetPictureWithPlate();
                        if (plate.m_plate == ServerCommon.NoPlate || plate.m_plate == "")
                        {
                            plate.m_plate = ServerCommon.NoPlate;
                            PlateInfo recognised = RecognPlate(plate.m_byteImg);
                            Logger.Log("ROZPOZNANE Z B: " + recognised);
                            plate.m_plate = recognised.m_plate;
                            plate.m_country_str = plate.m_country_str == "" ? recognised.m_country_str : plate.m_country_str;
                        }
                        IsMinLenghtAcc(ref plate);
                        bSucc = DoSave(plate, actualTime, emergency, ref bpriority);
                    }
                    else
                    {
                        // With emergency and no counting, the raw picture is stored under the
                        // EmergPlate marker, and DoSave writes it by input type without calling
                        // DecideAction.
                        plate.m_byteImg = GetPicture();
                        plate.m_resolution = m_camera.m_res;
                        plate.m_plate = ServerCommon.EmergPlate;
                        bSucc = DoSave(plate, actualTime, emergency, ref bpriority);//emergency
                    }
                } //not emergency else
                else
                {//Image +> Recognize: plate
                    Logger.Log("MameZnacku_ITC| " + m_plateITC?.m_plate + " |+>time:" + actualTime.ToString("HH:mm:ss:ff -->> ") + m_inp?.m_id + Environment.NewLine);
                    // eSecCam and eBothCam fetch a fresh plate from the camera, overwriting
                    // m_plateITC. eSecCam also passes false as doSecImage, so DoSave attaches no
                    // second image.
                    switch ((ESPZcamAemerg)emergency)
                    {
                        case ESPZcamAemerg.eNoEmerg:
                        case ESPZcamAemerg.eEmerg:
                        case ESPZcamAemerg.eGeneralCam:
                            bNormalPicture = true;
                            break;
                        case ESPZcamAemerg.eSecCam:
                            bNormalPicture = false;
                            m_plateITC = ((ItcCamera)m_camera).GetPictureWithPlate();
                            break;
                        case ESPZcamAemerg.eBothCam:
                            bNormalPicture = true;
                            m_plateITC = ((ItcCamera)m_camera).GetPictureWithPlate();//pouzivame img a znacku
                            break;
                        default: throw new ArgumentOutOfRangeException(nameof(emergency), emergency, null);
                    }
                    // May replace the plate text with a marker before the repeat check compares
                    // it.
                    IsMinLenghtAcc(ref m_plateITC);

                    // Repeat suppression applies to real plates outside eGeneralCam. Example with
                    // m_samePlateAfter 30: a plate stored at 10:00:00 and seen again at 10:00:20
                    // gives 09:59:50, which is not later than the stored time, so it is blocked
                    // and the log shows 10 s left. Seen at 10:00:40, the stored entry is replaced
                    // with the new time and saving goes on.
                    if (!ServerCommon.IsSpecial(m_plateITC.m_plate) && emergency!=(int)ESPZcamAemerg.eGeneralCam)
                    {
                        Logger.Log("PLATESTACK size: " + PlateStack.Count);
                        {
                            if (PlateStack.ContainsValue(m_plateITC.m_plate))
                            {
                                //dostane najstarsi cas
                                DateTime oldTime = PlateStack.FirstOrDefault(x => x.Value == m_plateITC.m_plate).Key;
                                DateTime nowTime = actualTime;
                                if (nowTime.AddSeconds(-m_inp.m_samePlateAfter) > oldTime)
                                {
                                    PlateStack.Remove(oldTime);
                                    PlateStack.Add(nowTime, m_plateITC.m_plate);
                                    // After each insertion, once the stack holds more than 50
                                    // entries, the entry whose key comes first in enumeration is
                                    // removed.
                                    if (PlateStack.Count > 50)
                                        PlateStack.Remove(PlateStack.Keys.First());
                                }
                                else
                                {
                                    Logger.Log("BLOK*[ROVNAKA ZNACKA :]_| " + m_plateITC.m_plate + " |+>POVOLENE o "
                                               + (m_inp.m_samePlateAfter - (int)(nowTime - oldTime).TotalSeconds) + " s" + m_inp.m_id + Environment.NewLine);
                                    m_bLastWasSave = true;//dole uz ukladane nebude a tu sa to nastavi na true na pripad  ...
                                    if (PlateStack.Count > 50)
                                        PlateStack.Remove(PlateStack.Keys.First());
                                    return false;
                                }
                            }
                            else
                            {
                                PlateStack.Add(actualTime, m_plateITC.m_plate);
                                if (PlateStack.Count > 50)
                                    PlateStack.Remove(PlateStack.Keys.First());
                            }
                        }//spolocna sekcia stackov EXIT ak raz tam zalepil stack dole
                    }
                    bSucc = DoSave(m_plateITC, actualTime, emergency, ref bpriority,bNormalPicture);
                }//not emergency else
                return bSucc;
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
                return false;
            }
        }
        /// <summary>
        /// Checks the plate in place. Special plates pass untouched; otherwise each
        /// '&amp;'-separated piece of m_RecException is tested as a plain substring, then the
        /// length is checked against the engine's MinLength and MaxLength, with ManualPlate exempt.
        /// The first failing rule replaces m_plate with a marker and returns false. Example:
        /// "X&amp;" splits into "X" and "", the empty piece is skipped, and "AB123X" becomes
        /// ExceptPlate.
        /// </summary>
        private bool IsMinLenghtAcc(ref PlateInfo plate)
        {
            Logger.Log("VSTUP DO IsMinLenghtAcc");
            if (!ServerCommon.IsSpecial(plate.m_plate))
            {
                foreach (var regEx in m_inp.m_RecException.Split('&'))
                {
                    if (regEx != "")
                    {
                        if (plate.m_plate.Contains(regEx))
                        {
                            plate.m_plate = ServerCommon.ExceptPlate;
                            Logger.Log("ZNACKA OBSAHUJ NEPLATNY ZNAK");
                            return false;
                        }
                    }
                }
                // m_recognEngine must be a RecognZalviniaLpr here, or the cast throws.
                if (plate.m_plate.Length < ((RecognZalviniaLpr)m_recognEngine).m_settings.MinLength && plate.m_plate != ServerCommon.ManualPlate)
                {
                    plate.m_plate = ServerCommon.ShortPlate;
                    Logger.Log("KRATKA ZNACKA");
                    return false;
                }
                if (plate.m_plate.Length > ((RecognZalviniaLpr)m_recognEngine).m_settings.MaxLength && plate.m_plate != ServerCommon.ManualPlate)
                {
                    plate.m_plate = ServerCommon.LongPlate;
                    Logger.Log("DLHA ZNACKA");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false when pairing vetoes the plate or on an exception. Otherwise it returns
        /// DecideAction's result, forced to true for emergencies.
        /// </summary>
        protected override bool DoSave(PlateInfo plate, DateTime time, int emergency, ref bool bpriority,bool doSecImage=true)
        {
            try
            {
                if (m_pairingInfo != null)
                    Logger.Log("DoSave Start " + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine
                                    + "Last  m_lastFrom = " + new DateTime(m_pairingInfo.m_lastFrom[0]).ToString("HH:mm:ss:ff")
                                    + Environment.NewLine + "-           time = " + time.ToString("HH:mm:ss:ff")
                                    + Environment.NewLine + "mINPUT = " + m_inp.m_id
                                    + Environment.NewLine + "Actualmode = " + m_pairingInfo.m_actualMode
                                    + Environment.NewLine + "Last  Gate = " + m_pairingInfo.m_lastGate + Environment.NewLine);
                else
                    Logger.Log("DoSave Start " + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                // Pairing runs only when m_workType is false and pairing info is set. A rejected
                // plate leaves before any second image, storage or TCP message.
                if (!m_inp.m_workType && m_pairingInfo != null
                    && !m_pairingInfo.ProcessNewPlate(m_inp.m_id, plate, time)
                )
                    return false;//mody ProcessNewPlate

                if (doSecImage)
                {
                    // A positive m_secCamAfter passes the delay and plate to GetSecondImageAfter
                    // instead of grabbing the second image now.
                    if (m_inp.m_secCamAfter > 0)
                    {
                        GetSecondImageAfter(time.Ticks, m_inp.m_secCamAfter, plate.m_plate);
                    }
                    else
                    {
                        // A second camera flagged m_sec_isITC must be an ItcCamera, and its own
                        // plate and region are copied onto the record.
                        if (m_inp.m_sec_isITC)
                        {
                            PlateInfo secPlate = ((ItcCamera) m_secondCamera).GetPictureWithPlate();
                            plate.m_byteSecImg = secPlate.m_byteImg;
                            plate.m_secondPlate = secPlate.m_plate;
                            plate.m_region_sec = secPlate.m_region;
                        }
                        else
                        {
                            plate.m_byteSecImg = GetSecondImage();
                            plate.m_secondPlate = ServerCommon.NoPlate;
                            // m_secondPlate was just set to NoPlate, so with m_sec_recognize on,
                            // recognition always runs and replaces both the second image bytes and
                            // the second plate.
                            if (m_inp.m_sec_recognize)
                            {
                                if (plate.m_secondPlate == ServerCommon.NoPlate || plate.m_secondPlate == "")
                                {
                                    PlateInfo secPlate = RecognPlate(plate.m_byteSecImg);
                                    plate.m_byteSecImg = secPlate.m_byteImg;
                                    plate.m_secondPlate = secPlate.m_plate;
                                }
                            }
                        }
                    }
                }
                bool prenos = true;
                ESPZInList inList = ESPZInList.eNotInList;
                DriverInfo driverInfo = new DriverInfo();
                WriteAction written = WriteAction.eNoWrite;
                // Emergency without counting skips DecideAction and leaves driverInfo at its
                // default. The write action follows the input type, so an input that is neither
                // eOutput nor eInput writes nothing.
                if (emergency == (int)ESPZcamAemerg.eEmerg && !m_inp.m_bDoCount)
                {
                    if (m_inp.m_type == ESPZInputType.eOutput)
                        written = WriteAction.eWriteOutput;
                    else if (m_inp.m_type == ESPZInputType.eInput)
                        written = WriteAction.eWriteInput;
                }
                else
                {
                    prenos = DecideAction(plate, ref driverInfo, ref inList, ref written, time);
                }
                // Execute uses this to choose the priority relay.
                bpriority = driverInfo.m_priority;
                if (emergency == (int)ESPZcamAemerg.eEmerg) prenos = true;
                // Storage and database writes happen only for visible drivers or when m_onePass is
                // 1, and eGeneralCam skips saving the image. eWriteInOut is written as an output
                // with the same arguments as eWriteOutput.
                if (!driverInfo.m_invisible||driverInfo.m_onePass==1)
                {
                    if (emergency != (int)ESPZcamAemerg.eGeneralCam)
                        SaveImage(ref plate, time.Ticks, true);
                    if (written == WriteAction.eWriteInput)
                        m_connection.WriteInput(time.Ticks, plate, m_inp.m_inputName, (int)inList,
                            driverInfo.m_name, driverInfo.m_company, driverInfo.m_note, m_inp.m_id, prenos, emergency);
                    else if (written == WriteAction.eWriteOutput)
                        m_connection.WriteOutput(plate, time.Ticks, m_inp.m_id, 0, prenos,
                            (int)inList, driverInfo.m_name, driverInfo.m_company, driverInfo.m_note, emergency);
                    else if (written == WriteAction.eWriteInOut)
                        m_connection.WriteOutput(plate, time.Ticks, m_inp.m_id, 0, prenos,
                            (int)inList, driverInfo.m_name, driverInfo.m_company, driverInfo.m_note, emergency);
                }
                // The TCP message is sent for every plate that reaches this point, even when
                // storage was skipped.
                SendTCP(plate, ((int) inList).ToString(), driverInfo, time, m_inp.m_type);
                Logger.Log("DoSave ret" + Environment.NewLine +
                    "emergency=" + emergency + Environment.NewLine +
                           "plate=" + plate.m_plate + Environment.NewLine +
                           "action=" + written + Environment.NewLine +
                           "allow=" + prenos.ToString() + Environment.NewLine +
                           "  " + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine +
                           "...........end................");
                // Emergencies always return true; other modes return DecideAction's result.
                if (emergency == (int)ESPZcamAemerg.eEmerg) return true;
                return prenos;
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
                return false;
            }


        }
    }//Input end...
}//namespace end...
