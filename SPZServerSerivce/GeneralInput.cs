/*
 * Provides the shared behavior for one camera input of a parking server. It gets a plate from a
 * camera frame or a given image, decides whether the car may pass, stores images and sends a TCP
 * message built from a template. DecideAction works through the RPC connection (m_connection) to
 * load notes, car counts and company capacities. It writes the reason for a denial into
 * plate.m_TypZakazu and returns true only when the car is allowed. SetConnection must run before
 * DecideAction, SaveImage, SaveSecImage or SendTCP, because all of them call m_connection.
 * DecideAction also stores the latest database note in the field noteTmp, which its helper isNote
 * reads afterwards for the same plate.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using SPZCommons;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Data;
using SPZCommons.Vypocty;

namespace SPZServerSerivce
{
    /// <summary>
    /// Abstract base that owns this input's main and second camera, its recognition engine, its
    /// optional TCP sender and its RPC connection, and supplies the recognition, decision, image
    /// and messaging steps built on them.
    /// </summary>
    abstract class GeneralInput
    {
        /// <summary>
        /// Input configuration that the decisions read: m_type selects the input, output or signal
        /// path, and m_outputRestriction, m_bRequiredNote, m_bRequiredPayed and
        /// m_bRequiredEmptyPlace gate the result.
        /// </summary>
        public InputInfo m_inp;       //data about connected camera
        protected Camera m_camera;
        protected Camera m_secondCamera;
        /// <summary>
        /// Stays null for the parameterless constructor and for engine versions the constructor's
        /// switch does not handle, so RecognPlate and InitEngine then throw, and they only log the
        /// exception.
        /// </summary>
        protected RecognEngine m_recognEngine;

        /// <summary>
        /// Null until SetTCPServer starts one; SendTCP still builds the message without it but
        /// transmits nothing.
        /// </summary>
        protected TcpVysielac.TcpServerZALVINIA m_tcpServer;
        /// <summary>
        /// Message template whose ;NAME;-style placeholders SendTCP replaces; it is set only
        /// through SetTCPServer, and SendTCP fails into its catch while it is still null.
        /// </summary>
        protected string tcpFormat;
        public bool m_sec_recognize { get; set; }
        
        Thread thr_TryGetResponse;
        #region pre debug
        List<String> m_debugTimes = new List<String>();
        List<long> mSaveTimes = new List<long>();
        #endregion

        #region Pairing

        protected Pair m_pairingInfo = null;
        /// <summary>
        /// Set through SetConnection; every database query, image upload and TCP-response forward
        /// in this class goes through it.
        /// </summary>
        protected IRPCService m_connection = null;
        #endregion

        public ESPZEngineVersion GetEngineVersion()
        {
            return m_inp.m_version;
        }
        /// <summary>
        /// Hands the resolution to the engine; any failure, including a missing engine, is written
        /// to the console and not rethrown.
        /// </summary>
        public void InitEngine(int resX, int resY)
        {
            try
            {
                m_recognEngine.InitEngine(resX, resY);
            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }
        public void SetPairingInfo(Pair info)
        {
            m_pairingInfo = info;
        }

        /// <summary>
        /// DateTime custom format for the image-name suffix; the letters of PLATE are not format
        /// specifiers, so ToString keeps them literally and CreateImagePath then replaces them with
        /// the plate text.
        /// </summary>
        String m_pictureFormat = "yyyy_MM_dd__PLATE";

        /// <summary>
        /// The most recent note that DecideAction found in the database for the current plate;
        /// DecideAction clears it on every call and isNote reads it afterwards.
        /// </summary>
        String noteTmp = "";


        int incImage = 0;
        #region Init

        /// <summary>
        /// Builds a disabled input with default settings, two plain cameras and no engine, TCP
        /// server or pairing.
        /// </summary>
        public GeneralInput()
        {
            try
            {
                m_inp = new InputInfo();
                m_inp.m_engineSettings = new EngineSettings();
                m_inp.m_type = ESPZInputType.eDisabled;
                m_inp.m_inputName = "";
                m_camera = new Camera();
                m_secondCamera = new Camera();
                m_inp.m_version = ESPZEngineVersion.eError;
                m_tcpServer = null;
                m_pairingInfo = null;
                thr_TryGetResponse = new Thread(new ThreadStart(TryGetResponse));
                
            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a disabled input for the given name, version and settings, and picks the
        /// recognition engine that matches the version.
        /// </summary>
        public GeneralInput(string inputName, ESPZEngineVersion inputVersion, EngineSettings engineSettings)
        {
            try
            {
                
                
                m_inp = new InputInfo();
                m_inp.m_engineSettings = engineSettings;
                m_inp.m_type = ESPZInputType.eDisabled;
                m_inp.m_inputName = inputName;
                m_camera = new Camera();
                m_secondCamera = new Camera();
                m_inp.m_version = inputVersion;
                m_tcpServer = null;
                m_pairingInfo = null;


                // Each handled version gets its own engine type built from the same settings;
                // every other version, including eError, leaves no engine.
                switch (m_inp.m_version)
                {
                    case ESPZEngineVersion.eZALVINIALpr:
                        {
                            
                            m_recognEngine = new RecognZalviniaLpr(m_inp.m_engineSettings); 
                        } break;
                    case ESPZEngineVersion.eParking:
                        {
                            
                            m_recognEngine = new RecogParking(m_inp.m_engineSettings);
                        } break;
                    case (ESPZEngineVersion.eFreeFlow):
                        {
                            
                            m_recognEngine = new RecognFreeFlow(m_inp.m_engineSettings);
                            // Free-flow wraps the plain camera that was just created; a later
                            // SetCamera call replaces m_camera with the camera it receives, and
                            // that camera is not wrapped.
                            m_camera = new FreeFlowCamera(m_camera);
                            
                        } break;
                    default:
                        {
                            m_recognEngine = null;
                        } break;
                }
                thr_TryGetResponse = new Thread(new ThreadStart(TryGetResponse));
            }
            catch (Exception ex)
            {
                // Only logged, so a failure here leaves the object partly initialized instead of
                // failing construction.
                Logger.Log(ex, "");
            }
           

        }


        #endregion Init

        
        /// <summary>
        /// Writes the plate's image as a local JPEG under the application's ifc folder, in one
        /// subfolder per day, independently of the RPC image store; every failure is logged and no
        /// save happens.
        /// </summary>
        protected void SaveImageForCheck(PlateInfo plate)
        {
            string debugIfc = "";
            try
            {


                String directoryName = "";
                String dateFormat = "yyyy_MM_dd";
                ImageInfoMsg imageInfo = new ImageInfoMsg();
                // Prefers the already encoded bytes and falls back to encoding m_img; with neither
                // present, the method returns without writing anything.
                if (plate.m_byteImg != null)
                    imageInfo.imgArray = plate.m_byteImg;
                else
                    if (plate.m_img != null)
                    {
                        imageInfo.imgArray = SPZCommons.ServerCommon.Image2Byte(plate.m_img);
                    }
                imageInfo.ticks = DateTime.Now.Ticks;
                imageInfo.id = m_inp.m_id;
                imageInfo.plate = plate.m_plate;
                if (imageInfo.imgArray == null) return;
                DateTime dt = new DateTime(imageInfo.ticks);

                if (imageInfo.imgArray != null)
                {

                    // Decodes the bytes into an Image so that Save can write them out again as
                    // JPEG whatever format they arrived in.
                    MemoryStream ms = new MemoryStream(imageInfo.imgArray);

                    Image imgFromStream = Image.FromStream(ms);

                    // The day folder name uses yyyy_MM_dd from the capture ticks, so all images of
                    // one day share a folder.
                    string dirpath = CreateImageDirectory(dt.ToString(dateFormat));

                    debugIfc += "dirpath" + dirpath + Environment.NewLine;
                    
                    String pathImg = CreateImagePath(imageInfo);
                    debugIfc += "pathImg" + pathImg + Environment.NewLine;
                    bool saved = false;
                    // An empty path means the folder could not be found or created, and then
                    // nothing is saved.
                    if (dirpath != "")
                    {

                        if (imageInfo.bSecond == true)
                        {
                            string path_s = dirpath + "\\" + imageInfo.id + "_" + dt.ToString("HH_mm_ss_ff") + pathImg + "_s.jpg";
                            debugIfc += "_s= " + path_s + Environment.NewLine;
                            imgFromStream.Save(path_s, System.Drawing.Imaging.ImageFormat.Jpeg);
                            
                        }
                        else
                        {
                            // The name is id, time and suffix, e.g. id 3 at 14:05:07.12 with
                            // suffix _AB123 gives 3_14_05_07_12_AB123.jpg inside the day folder.
                            string path_f = dirpath + "\\" + imageInfo.id + "_" + dt.ToString("HH_mm_ss_ff") + pathImg + ".jpg";
                            debugIfc += "_f =" + path_f + Environment.NewLine;
                            imgFromStream.Save(path_f, System.Drawing.Imaging.ImageFormat.Jpeg);

                        }
                        
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Log("SaveImageForCheck ifc: " + ex);

            }
        }

        /// <summary>
        /// Returns "_" followed by m_pictureFormat applied to the capture time, with PLATE replaced
        /// by the plate text; it returns an empty string when the format is empty or formatting
        /// fails.
        /// </summary>
        private string CreateImagePath(ImageInfoMsg imageInfo)
        {
            try
            {
                if (m_pictureFormat == "") return "";
                DateTime dt = new DateTime(imageInfo.ticks);
                string pathImg = "_" + dt.ToString(m_pictureFormat);
                pathImg = pathImg.Replace("PLATE", imageInfo.plate);
                return pathImg;
            }
            catch (Exception ex)
            {
                Logger.Log("CreateImagePath ifc: " + ex);
                return "";
            }
        }

        /// <summary>
        /// Returns the path of the day folder under BaseDirectory\ifc, creating the folder when
        /// needed; it returns an empty string if creation throws, so callers test for that before
        /// saving.
        /// </summary>
        private string CreateImageDirectory(string dat)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ifc\\");
                if (path == "") return "";
                string pathDat = path + dat;
                if (Directory.Exists(pathDat))
                {
                    return pathDat;
                }
                else
                {

                    try
                    {
                        System.IO.Directory.CreateDirectory(pathDat);
                        return pathDat;
                    }
                    catch
                    {
                        return "";
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Log("directory ifc: " + ex);
 
            }
            return "";
        }
       
        /// <summary>
        /// Sends the plate's main image, with its ticks, input id, plate text and plate region, to
        /// the RPC image store; it then sends the second image when present and saveSecImage is
        /// true.
        /// </summary>
        protected void SaveImage(ref PlateInfo plate, long ticks, bool saveSecImage = true)
        {
            try
            {
                Logger.Log("SaveImage Start");
                ImageInfoMsg imageInfo = new ImageInfoMsg();
                if (plate.m_byteImg != null)
                    imageInfo.imgArray = plate.m_byteImg;
                else
                    if (plate.m_img != null)
                        imageInfo.imgArray= SPZCommons.ServerCommon.Image2Byte(plate.m_img);
                imageInfo.ticks = ticks;
                imageInfo.id = m_inp.m_id;
                imageInfo.plate = plate.m_plate;
                // The draw-region flag and the rectangle travel with the image so the store can
                // mark the plate area.
                imageInfo.drawRegion = m_inp.m_draw_region;
                imageInfo.rect = plate.m_region;

                Logger.Log("BF_conn.SaveImage plate= |" + (imageInfo != null ? imageInfo.plate : "null") + "| id= |" + (imageInfo != null ? imageInfo.id : "null"));
                // Throws into the catch when SetConnection has not been called, so then nothing is
                // stored.
                m_connection.SaveImage(imageInfo);
                Logger.Log("AF_conn.SaveImage");
                // Reuses the same message object, so the second image keeps the first image's
                // ticks, id and plate, and only the bytes, the bSecond flag and the rectangle
                // change.
                if (plate.m_byteSecImg != null && saveSecImage)
                {
                    imageInfo.imgArray = plate.m_byteSecImg;
                    imageInfo.bSecond = true;
                    imageInfo.rect = plate.m_region_sec;
                    m_connection.SaveImage(imageInfo);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }
        protected void SetLastAction(ESPZInputType inputType)
        {
            try
            {

            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }
        protected void SetOutputRele()
        {
            try
            {

            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns true when the car may pass, writing the list type, the action to record and, on
        /// denial, the reason into plate.m_TypZakazu. The notes are loaded first, then the signal
        /// exit, then capacity and company limits, then the blacklist, then the restriction mode.
        /// Allowed paths finish in isNote, which adds the empty-place and note checks.
        /// </summary>
        protected bool DecideAction(PlateInfo plate, ref DriverInfo driverInfo, ref ESPZInList listType, ref WriteAction action, DateTime dtNow)
        {
            try
            {
                OutputCandidateMsg plateCand = null;
                // The exit candidate for this plate; its bRet decides nopayed for outputs, and
                // isNote reads its note.
                plateCand = m_connection.GetCandidateForOutput(plate.m_plate);
                listType = MainThread.IsInList(plate.m_plate,ref driverInfo, dtNow);
                bool decidePlace = m_inp.m_bRequiredEmptyPlace;
                // Cleared so that a note from the previous plate cannot carry over into isNote for
                // this one.
                noteTmp = "";

                if (m_inp.m_type == ESPZInputType.eInput)
                {
                    // The newest note among waiting cars for this plate, by entry time; the plate
                    // text goes through ToSQLString before it is inserted into the SQL.
                    string query = String.Format("SELECT note,ticksinput from waitingcars JOIN carresults using(id) WHERE plate = {0} ORDER BY ticksinput desc LIMIT 1  ", SPZCommons.Vypocty.sql.ToSQLString(plate.m_plate, false));
                    GetTableMSG getTable = m_connection.GetTableAsDatasetCustom(query);
                    if (getTable != null)
                    {
                        DataTable tbl1 = getTable.GetDatatable();
                        if (tbl1.Rows.Count > 0)
                        {
                            noteTmp = tbl1.Rows[0]["note"].ToString();
                        }
                        else
                        {
                            // Falls back to the newest denied-entry note, but only one newer than
                            // the plate's last recorded exit, so notes from earlier visits are
                            // ignored.
                            query = String.Format("SELECT note,ticksinput from carsdeniedinput JOIN carresults using(id) WHERE plate = {0} AND ticksinput > (select ticksoutput from carresults WHERE plate = {0} ORDER BY ticksoutput desc LIMIT 1 )  ORDER BY ticksinput desc LIMIT 1  ", SPZCommons.Vypocty.sql.ToSQLString(plate.m_plate, false));
                           getTable = m_connection.GetTableAsDatasetCustom(query);
                            if (getTable != null)
                            {
                                tbl1 = getTable.GetDatatable();
                                if (tbl1.Rows.Count > 0)
                                {
                                    noteTmp = tbl1.Rows[0]["note"].ToString();
                                }
                            }
                        }
                    }

                    // Only entries fill the driver's note with the time until which the stay is
                    // free under the country conditions.
                    CheckCountryFreeHour(plate, driverInfo, dtNow);
                }

                if (m_inp.m_type == ESPZInputType.eOutput)
                {
                    // Exits read the waiting-car note by exit time, and fall back to the newest
                    // denied-exit note, without the last-exit filter that entries use.
                    string query = String.Format("SELECT note from waitingcars JOIN carresults using(id) WHERE plate = {0} ORDER BY ticksoutput desc LIMIT 1  ", SPZCommons.Vypocty.sql.ToSQLString(plate.m_plate, false));
                    GetTableMSG getTable = m_connection.GetTableAsDatasetCustom(query);
                    if (getTable != null)
                    {
                        DataTable tbl1 = getTable.GetDatatable();
                        if (tbl1.Rows.Count > 0)
                        {
                            noteTmp = tbl1.Rows[0]["note"].ToString();
                        }
                        else
                        {
                            query = String.Format("SELECT note from carsdeniedoutput JOIN carresults using(id) WHERE plate = {0} ORDER BY ticksinput desc LIMIT 1  ", SPZCommons.Vypocty.sql.ToSQLString(plate.m_plate, false));
                            getTable = m_connection.GetTableAsDatasetCustom(query);
                            if (getTable != null)
                            {
                                tbl1 = getTable.GetDatatable();
                                if (tbl1.Rows.Count > 0)
                                {
                                    noteTmp = tbl1.Rows[0]["note"].ToString();
                                }
                            }
                        }
                    }
                }                
              
                Logger.Log("DecideAction " + plate.m_plate + " >" + listType);
                // Signal inputs only log and are never allowed; the capacity and restriction
                // checks below do not run for them.
                if (m_inp.m_type == ESPZInputType.eSignal)
                {
                    Logger.Log("DecideAction AFTER " + plate.m_plate + " >" + listType);
                    return false;
                }
                // nopayed is true for every entry; for an exit it takes the candidate's bRet and
                // stays false when no candidate exists; the inside restriction modes test it.
                bool nopayed = m_inp.m_type == ESPZInputType.eInput;
                if (m_inp.m_type == ESPZInputType.eOutput)
                    if (plateCand != null) nopayed = plateCand.bRet;
                // The action to record follows the input type; for other types the caller's value
                // is left as it was.
                if (m_inp.m_type == ESPZInputType.eOutput)
                {
                    action = WriteAction.eWriteOutput;

                }
                else if (m_inp.m_type == ESPZInputType.eInput)
                {
                    action = WriteAction.eWriteInput;
                }
                    #region GARANTOVANE MIESTA

                // Starts as allowed; the whole-parking and company checks below may clear it, and
                // isNote refuses the car when it is false.
                bool decidePlace2 = true;

                long pocetAutsNaParkovisku = m_connection.GetCountofSelect("select count(*) from carswithoutoutput natural join carresults;");

                // Cars currently inside that belong to this driver's company, compared later with
                // the company's limit in MainThread.m_companies.
                long pocetAutCNaParkoviskuFC = m_connection.GetCountofSelect(string.Format("select count(*) from carswithoutoutput natural join carresults where company={0};", SPZCommons.Vypocty.sql.ToSQLString(driverInfo.m_company, false)));

                // Sum of count minus capacity over companies that have more cars inside than their
                // capacity.
                long pocetAutCNaParkoviskuOutOfRange = m_connection.GetCountofSelect(
                "select sum(outofrange)  outofrange from" + Environment.NewLine +
                "(select c.name,count(*)-c.capacity outofrange,c.capacity" + Environment.NewLine +
	            "from carswithoutoutput " + Environment.NewLine +
	            "natural join carresults cr " + Environment.NewLine +
	            "join companies c on(c.name=cr.company) " + Environment.NewLine +
                "group by cr.company having count(*)>c.capacity" + Environment.NewLine +
                ")tr" + Environment.NewLine
                );

                // Count of all cars inside that belong to any row of companies.
                long pocetAutCNaParkoviskuInOutOfRange = m_connection.GetCountofSelect(
                "select sum(outofrange)  outofrange from" + Environment.NewLine +
                "(select c.name,count(*) outofrange,c.capacity" + Environment.NewLine +
                "from carswithoutoutput " + Environment.NewLine +
                "natural join carresults cr " + Environment.NewLine +
                "join companies c on(c.name=cr.company) " + Environment.NewLine +
                "group by cr.company " + Environment.NewLine +
                ")tr" + Environment.NewLine
                );

                // Gives the cars without a company row plus only the overflow of over-capacity
                // companies. Example: 50 cars inside, company A with capacity 20 has 25 cars,
                // company B with capacity 10 has 5 cars. That gives 50 + 5 - 30 = 25, and with 30
                // guaranteed places the total is 55.
                long pocetAutsNaParkovisku2 = pocetAutsNaParkovisku + pocetAutCNaParkoviskuOutOfRange - pocetAutCNaParkoviskuInOutOfRange;
                // The lot counts as full when its size is at most this occupancy plus every
                // guaranteed place, e.g. 55 against a size of 100 leaves room; the check applies
                // only when the input requires an empty place.
                if (decidePlace && MainThread.m_parkingSize <= pocetAutsNaParkovisku2 + GarantovaneMiesta())
                {
                    Logger.Log(" *<<**NIE JE VOLNE MIESTO NA PARKOVISKU **>>* ----(" + pocetAutsNaParkovisku + "[G" + (GarantovaneMiesta() - pocetAutCNaParkoviskuInOutOfRange+ pocetAutCNaParkoviskuOutOfRange) + "] / " + MainThread.m_parkingSize + " )");
                    plate.m_TypZakazu = ESPZNotAllowed.eWholeCapacity;
                    decidePlace2 = false;
                }


                // Applies only to drivers whose company has a limit; when decidePlace is false the
                // else branch runs and the car counts as having room.
                if (MainThread.m_companies != null && MainThread.m_companies.ContainsKey(driverInfo.m_company))
                {
                    if (decidePlace && MainThread.m_companies[driverInfo.m_company] <= pocetAutCNaParkoviskuFC)
                    {
                        Logger.Log(" *<<**NIE JE VOLNE MIESTO NA PARKOVISKU PRE FIRMU"+"*"+ driverInfo.m_company +"*"+">>* ----(" + pocetAutCNaParkoviskuFC + "[Out pocetAutCnaParkoviskuOutOfRange] / " + MainThread.m_companies[driverInfo.m_company] + " )");
                        plate.m_TypZakazu = ESPZNotAllowed.eCompanyCapacity;
                        decidePlace2 = false;
                    }
                    // A company with room has its guaranteed place even when the parking is full.
                    else
                    {
                        plate.m_TypZakazu = ESPZNotAllowed.eAllowed;
                        decidePlace2 = true;
                    }
                }
                #endregion

                // A blacklisted plate is refused after the capacity checks and before any
                // restriction mode, and its reason overrides a capacity reason.
                if (listType == ESPZInList.eInBlacklist)
                {
                    plate.m_TypZakazu = ESPZNotAllowed.eInBlacklist;
                    return false;
                }
                Logger.Log("DecideAction MIDDLE " + plate.m_plate + " >" + listType);
                // Each mode states which plates may pass; a passing plate still needs isNote, and
                // a failing one gets the reason named after the mode.
                switch (m_inp.m_outputRestriction)
                {
                    case ESPZOutputRestriction.eNoRestriction:
                        {
                            return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                        }
                    case ESPZOutputRestriction.eNobody:
                        {
                            plate.m_TypZakazu = ESPZNotAllowed.eNobodyNot;
                            return false;

                        }
                    case ESPZOutputRestriction.eSPZOnly:
                        {
                            if (plate.m_plate != "" && plate.m_plate != ServerCommon.NoPlate)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.eSPZOnlyNot;
                            return false;
                        }
                    case ESPZOutputRestriction.eNameListOnly:
                        {
                            Logger.Log("DecideAction " + plate.m_plate + "NAMELISTONLY");
                            // Whitelisted drivers with m_onePass equal to 1 are treated as not on
                            // the list in the name-list modes.
                            if (listType == ESPZInList.eInWhitelist && driverInfo.m_onePass != 1)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.eNameListOnlyNot;
                            return false;
                        }
                    case  ESPZOutputRestriction.eInsideOnly:
                        {
                            if (nopayed)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.eInsideOnlyNot;
                            return false;
                        }
                    case  ESPZOutputRestriction.eNameListInside:
                        {
                            if (listType == ESPZInList.eInWhitelist && nopayed && driverInfo.m_onePass != 1)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.eNameListInsideNot;
                            return false;
                        }
                    case  ESPZOutputRestriction.eNameListOrInside:
                        {
                            if ((listType == ESPZInList.eInWhitelist && driverInfo.m_onePass != 1) || nopayed)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.eNameListOrInsideNot;
                            return false;
                        }
                    case  ESPZOutputRestriction.ePlateInside:
                        {
                            if (plate.m_plate != "" && plate.m_plate != ServerCommon.NoPlate && nopayed)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.ePlateInsideNot;
                            return false;
                        }
                    case  ESPZOutputRestriction.ePlateOrInside:
                        {
                            if ((plate.m_plate != "" && plate.m_plate != ServerCommon.NoPlate) || nopayed)
                                return isNote(plate, plateCand, ref driverInfo, decidePlace2);
                            plate.m_TypZakazu = ESPZNotAllowed.ePlateOrInsideNot;
                            return false;
                        }
                }
                
                Logger.Log("DecideAction AFTER " + plate.m_plate + " >" + listType);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                return false;
            }
            // Reached when the restriction value matches none of the cases above, so the car is
            // refused without a reason being set.
            return false;
        }

        /// <summary>
        /// Sum of the capacities of companies with a capacity above -1. A NULL sum, when no row
        /// qualifies, turns into an empty string that does not parse, so the result is 0.
        /// </summary>
        private long GarantovaneMiesta()
        {
            string ret = m_connection.GetTableAsDatasetCustom("select sum(capacity) sum from companies where capacity >-1;").GetDatatable().Rows[0]["sum"].ToString();
            long sum;
            return Int64.TryParse(ret, out sum) ? sum : 0;
        }

        /// <summary>
        /// For entries, computes until when the stay is free for the plate's country and stores
        /// that time as text in driverInfo.m_note. It returns true only when conditions exist and
        /// no exception occurs. Each condition gives a window from Od to Do, with CezPolnoc marking
        /// a window that crosses midnight, plus FreeHours, which is added as minutes.
        /// </summary>
        private bool CheckCountryFreeHour(PlateInfo plate, DriverInfo driverInfo, DateTime dtNow)
        {
            string retVal = "";
            try
            {
                // With no conditions the note is left unchanged and the method returns false.
                if (m_inp?.CountryConditionsList?.Count > 0)
                {
                    bool isNotCovered = true;
                    foreach (SPZCommons.StructuresInfo.CountryCondition item in m_inp.CountryConditionsList)
                    {
                        // Later matching entries overwrite retVal, so the last matching condition
                        // in the list wins.
                        if (item.Country.Equals(new SPZCommons.StructuresInfo.Country(plate.m_country_str)))
                        {
                            isNotCovered = false;
                            // The moment the free time ends if it started now, used to test
                            // whether the stay ends inside the window.
                            DateTime addDate = dtNow.AddMinutes(item.FreeHours);
                            if (item.CezPolnoc)
                            {
                                // Now is on the evening side of a window that crosses midnight:
                                // the result is tomorrow's Do plus FreeHours. For example, at
                                // 22:00 with Do 06:00 and FreeHours 60, the offset is -1320 + 1440
                                // + 360 + 60 = 540 minutes, giving 07:00 the next day.
                                if (item.Od.TimeOfDay <= dtNow.TimeOfDay && dtNow.TimeOfDay > item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + 24 * 60 + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay > dtNow.TimeOfDay && dtNow.TimeOfDay <= item.Do.TimeOfDay)
                                {
                                    // Now is before Do on the morning side of the window: from
                                    // today's midnight to Do, then FreeHours. For example, at
                                    // 02:00 with Do 06:00 and FreeHours 60, the result is 07:00.
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay <= addDate.TimeOfDay && addDate.TimeOfDay > item.Do.TimeOfDay)
                                {
                                    // When only the end of the free time falls inside the window,
                                    // the result is simply now plus FreeHours.
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);

                                }
                                else if (item.Od.TimeOfDay > addDate.TimeOfDay && addDate.TimeOfDay <= item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);

                                }

                            }
                            else
                            {
                                // Same-day window containing now: the free time starts at Do, e.g.
                                // at 10:00 with window 08:00 to 18:00 and FreeHours 60, the result
                                // is 19:00.
                                if (item.Od.TimeOfDay <= dtNow.TimeOfDay && dtNow.TimeOfDay < item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay <= addDate.TimeOfDay && addDate.TimeOfDay < item.Do.TimeOfDay)
                                {
                                    // When the end of the free time falls inside the window, e.g.
                                    // at 07:30 with 60 minutes it ends at 08:30, the result is now
                                    // plus FreeHours.
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (dtNow.TimeOfDay <= item.Od.TimeOfDay || item.Do.TimeOfDay <= dtNow.TimeOfDay)
                                {
                                    // Outside the window the free time simply runs from now.
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                            }

                        }
                        // An ALL entry applies only while no country-specific entry earlier in the
                        // list has matched, so a specific entry placed after it still overwrites
                        // retVal.
                        if (item.Country.Equals(new SPZCommons.StructuresInfo.Country("ALL")) && isNotCovered)
                        {
                            // Drops seconds and milliseconds; dtNow stays trimmed for the
                            // following entries and for the special-plate note below.
                            dtNow = dtNow.AddSeconds(-dtNow.Second).AddMilliseconds(-dtNow.Millisecond);
                            DateTime addDate = dtNow.AddMinutes(item.FreeHours);
                            if (item.CezPolnoc)
                            {
                                if (item.Od.TimeOfDay <= dtNow.TimeOfDay && dtNow.TimeOfDay > item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + 24 * 60 + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay > dtNow.TimeOfDay && dtNow.TimeOfDay <= item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay <= addDate.TimeOfDay && addDate.TimeOfDay > item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);

                                }
                                else if (item.Od.TimeOfDay > addDate.TimeOfDay && addDate.TimeOfDay <= item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);

                                }

                            }
                            else
                            {
                                if (item.Od.TimeOfDay <= dtNow.TimeOfDay && dtNow.TimeOfDay < item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(-dtNow.TimeOfDay.TotalMinutes + item.Do.TimeOfDay.TotalMinutes + item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if (item.Od.TimeOfDay <= addDate.TimeOfDay && addDate.TimeOfDay < item.Do.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                                else if ( dtNow.TimeOfDay <= item.Od.TimeOfDay || item.Do.TimeOfDay <= dtNow.TimeOfDay)
                                {
                                    DateTime dif = dtNow.AddMinutes(item.FreeHours);
                                    retVal = DatetimeToString(dif);
                                }
                            }
                        }
                    }
                    // Plates that ServerCommon.IsSpecial accepts get the current time instead of a
                    // computed free-until time; retVal stays empty when no entry matched.
                    if (!ServerCommon.IsSpecial(plate.m_plate))
                        driverInfo.m_note = retVal;
                    else
                    {
                        driverInfo.m_note = DatetimeToString(dtNow);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return false;
        }

        /// <summary>
        /// Formats as day.month.year hour:minute, i.e. dd.MM.yyyy HH:mm, the layout that HaveNote
        /// parses first.
        /// </summary>
        private static string DatetimeToString(DateTime d)
        {
            return string.Format("{1:00}.{0:00}.{2:0000} {3:00}:{4:00}",
                                d.Month, d.Day, d.Year, d.Hour, d.Minute, d.Second, d.Millisecond);
        }
        /// <summary>
        /// Final gate for the allowed paths of DecideAction. It refuses when no place is free, and
        /// accepts when no note is required. Otherwise it needs a valid note: the exit candidate's
        /// note first, then noteTmp, then the driver's own note.
        /// </summary>
        private bool isNote(PlateInfo plate, OutputCandidateMsg outputMsg, ref DriverInfo driverInfo, bool isEmptyPlace)
        {
            try
            {
                // The capacity reason was already written into plate.m_TypZakazu by DecideAction.
                if (!isEmptyPlace)
                {
                    return false;
                }
                if (m_inp.m_bRequiredNote == true)
                {
                    // For exits, a valid note on the exit candidate lets the car out; a candidate
                    // note that differs from the driver's is cleared on the candidate message
                    // before returning.
                    if (m_inp.m_type == ESPZInputType.eOutput && outputMsg != null &&
                        HaveNote(outputMsg.m_driverInfo.m_note, plate))
                    {
                        Logger.Log("DecideAction " + plate.m_plate + " > poznamka = " + outputMsg.m_driverInfo.m_note);
                        if (driverInfo.m_note == outputMsg.m_driverInfo.m_note)
                        {
                            return true;

                        }
                        outputMsg.m_driverInfo.m_note = "";
                        return true;
                    }

                    // HaveNote writes a reason into m_TypZakazu when it rejects, so after two
                    // rejections the reason from the driver's note remains.
                    if (HaveNote(noteTmp, plate) ||
                        HaveNote(driverInfo?.m_note, plate))
                    {
                        Logger.Log("DecideAction " + plate.m_plate + " > poznamka = " + noteTmp+"/"+driverInfo.m_note);
                        return true;
                    }
                    Logger.Log("DecideAction " + plate.m_plate + " > ZIADNA poznamka = " + outputMsg?.m_driverInfo?.m_note + "/" + driverInfo.m_note);
                    return false;
                }
                

                // Without the note requirement, a free place is enough.
                return true;
            }
            catch (Exception Ex)
            {
                Logger.Log("EX DecideAction EX " + plate.m_plate + " " + Ex);
                return false;
            }
        }
        /// <summary>
        /// Decides whether a note allows passage. When payment is not required, any non-empty note
        /// is enough. When it is required, the note must parse as a time later than now, or contain
        /// OK in any letter case. Rejections set m_TypZakazu.
        /// </summary>
        private bool HaveNote(string pnote, PlateInfo plate)
        {
            try
            {
                if (m_inp.m_bRequiredPayed == false)
                {
                    if (String.IsNullOrEmpty(pnote))
                        plate.m_TypZakazu = ESPZNotAllowed.eNotNote;
                    return !String.IsNullOrEmpty(pnote);
                }
                DateTime dtNow = DateTime.Now;
                DateTime limitTime = DateTime.Now.AddMinutes(-1);
                bool parsed = true;
                // The format DatetimeToString writes for country conditions first, then the current
                // culture's.
                if (parsed = DateTime.TryParseExact(pnote, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out limitTime) || DateTime.TryParse(pnote, out limitTime))
                {
                    Logger.Log("DATUM Z POZNAMKY = " + limitTime + " " + MethodBase.GetCurrentMethod().Name);
                    // The note is read as the time until which the stay is paid or free; a time
                    // already past refuses the car.
                    if (dtNow < limitTime)
                        return true;

                    plate.m_TypZakazu = ESPZNotAllowed.eNotPayedNote;
                    return false;
                }
                else
                    if (pnote.ToUpper().Contains("OK"))
                        return true;
                    else
                    {
                        // Reached for a non-empty note that is neither a date nor contains OK.
                        Logger.Log("NEMOHOL SOM PARSNUT DATUM Z POZNAMKY!!!" + pnote + "!!!" + MethodBase.GetCurrentMethod().Name);
                        plate.m_TypZakazu = ESPZNotAllowed.eNotPayedNote;
                        return false;
                    }
            }
            catch (Exception Ex)
            {
                Logger.Log(Ex, MethodBase.GetCurrentMethod().Name);
            }
            // A null note makes ToUpper throw above, so this path returns false for it; for other
            // exceptions any non-empty note is accepted.
            if (String.IsNullOrEmpty(pnote))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns a PlateInfo for a fresh camera frame, or for the given image as a byte array or
        /// Bitmap. The engine fills in the plate, which is then replaced by ExceptPlate when it
        /// contains an exception text, or stripped of spaces. Errors are logged, and the partly
        /// filled PlateInfo is returned.
        /// </summary>
        protected PlateInfo RecognPlate(object inputImage = null)
        {
            PlateInfo plate = new PlateInfo();
            try
            {
                if (inputImage == null)
                {
                    plate.m_byteImg = GetPicture();
                    plate.m_resolution = m_camera.m_res;
                }
                else
                {
                    // Only exact Byte[] and Bitmap types are accepted; any other object leaves the
                    // image empty, and the early return below skips recognition.
                    if (inputImage.GetType() == typeof(Byte[]))
                    {
                        plate.m_byteImg = (Byte[])inputImage;
                        plate.m_resolution = m_camera.m_res;
                    }
                    else if (inputImage.GetType() == typeof(Bitmap))
                    {
                        plate.m_img = (Image)inputImage;
                        plate.m_byteImg = SPZCommons.ServerCommon.Image2Byte((Image)inputImage);
                        plate.m_resolution = m_camera.m_res;
                    }
                }

                // Without image bytes the engine is not called and the plate keeps its default
                // values.
                if (plate.m_byteImg == null)
                {
                    return plate;
                }


               

                m_recognEngine.RecognPlate(ref plate);

               

                if (plate.m_plate != ServerCommon.NoPlate)
                {
                    // m_RecException holds texts separated by &; a plate containing any of them,
                    // e.g. AB12XX against TEST&XX, becomes ExceptPlate, and empty pieces are
                    // skipped.
                    string[] texts = m_inp.m_RecException.Split('&');
                    foreach (string exText in texts)
                    {
                        if (exText != "")
                        {
                            if (plate.m_plate.Contains(exText))
                            {
                                plate.m_plate = ServerCommon.ExceptPlate;
                                return plate;
                            }

                        }
                    }
                }
                // Spaces inside the recognized text are removed, so a plate read as AB 123 becomes
                // AB123.
                if (plate.m_plate.Contains(" "))
                { 
                    plate.m_plate = plate.m_plate.Replace(" ","");
                    return plate;

                }

                return plate;
            }
            catch (Exception ex)
            {

                Logger.Log(ex, "");
                return plate;
            }

        }

        /// <summary>
        /// Replaces any running sender with one that serves the given listener, and stores the
        /// message template.
        /// </summary>
        public void SetTCPServer(System.Net.Sockets.TcpListener tcpServer, string format)
        {
            try
            {
                if (m_tcpServer != null) m_tcpServer.Stop();
                m_tcpServer = new TcpVysielac.TcpServerZALVINIA();
                m_tcpServer.Start(tcpServer);
                tcpFormat = format;
            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }

        /// <summary>
        /// Replaces any running sender with one listening on the port; -1 stops the old sender and
        /// starts none, while still storing the format.
        /// </summary>
        public void SetTCPServer(int port, string format)
        {
            try
            {
                if (m_tcpServer != null) m_tcpServer.Stop();
                tcpFormat = format;
                if (port == -1) return;
                m_tcpServer = new TcpVysielac.TcpServerZALVINIA();
                m_tcpServer.Start(port);
            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }
        /// <summary>
        /// Builds the message from tcpFormat and sends it through the TCP sender when one is set.
        /// Any reply is forwarded to the RPC connection. It returns the bytes built, or a one-byte
        /// array on error.
        /// </summary>
        public byte[] SendTCP(PlateInfo plate, String msgList, DriverInfo driverInfo, DateTime dtNow, ESPZInputType cameraentry)
        {
            try
            {
                String tcpString = tcpFormat;
                
                byte[] img=null;
                byte[] msgArray = null;
                // Text placeholders are replaced before encoding; a null plate, name or company
                // makes Replace remove the placeholder.
                tcpString = tcpString.Replace(";PLATE;", plate.m_plate);
                tcpString = tcpString.Replace(";LIST;", msgList);
                tcpString = tcpString.Replace(";NAME;", driverInfo.m_name);
                tcpString = tcpString.Replace(";COMPANY;", driverInfo.m_company);
                // Gives only the file name, e.g. id 3 at 14:05:07.12 with picture format PLATE and
                // plate AB123 gives 3_14_05_07_12_AB123.jpg.
                if (tcpString.Contains(";IMAGEPATH;"))
                {
                    string dat = dtNow.ToString(MainThread.m_fileFormat);
                    string pathImg = "";
                    if (MainThread.m_pictureFormat != "")
                        pathImg = "_"+ dtNow.ToString(MainThread.m_pictureFormat);
                    pathImg = pathImg.Replace("PLATE", plate.m_plate);

                    
                    String FileName = m_inp.m_id + "_" + dtNow.ToString("HH_mm_ss_ff") + pathImg + ".jpg";

                    tcpString = tcpString.Replace(";IMAGEPATH;", FileName);
                }

                if (tcpString.Contains(";DIRIMAGEPATH;"))
                {
                    string dat = dtNow.ToString(MainThread.m_fileFormat);
                    string pathImg = "";
                    if (MainThread.m_pictureFormat != "")
                        pathImg = "_" + dtNow.ToString(MainThread.m_pictureFormat);
                    pathImg = pathImg.Replace("PLATE", plate.m_plate);


                    // Same name as ;IMAGEPATH; but prefixed with the day folder formatted by
                    // MainThread.m_fileFormat and a backslash.
                    String FileName = dat + "\\" + m_inp.m_id + "_" + dtNow.ToString("HH_mm_ss_ff") + pathImg + ".jpg";


                    tcpString = tcpString.Replace(";DIRIMAGEPATH;", FileName);
                }

                

                
                // The s format is the sortable ISO form yyyy-MM-ddTHH:mm:ss.
                tcpString = tcpString.Replace(";TIME;", dtNow.ToString("s"));
                

                msgArray = System.Text.Encoding.UTF8.GetBytes(tcpString);
                // Image placeholders stay in the text and are replaced at byte level, because JPEG
                // bytes cannot be carried through a string.
                if (tcpString.Contains(";IMAGE;"))
                {
                    img = null;
                    if (plate.m_byteImg != null)
                    {
                        // Converts the stored bytes to a Bitmap and saves it again as JPEG, so the
                        // message always carries JPEG.
                        System.Drawing.Image imgTmp = (System.Drawing.Bitmap)(new System.Drawing.ImageConverter().ConvertFrom(plate.m_byteImg));
                        System.IO.MemoryStream ms = new MemoryStream();
                        imgTmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);

                        img = ms.ToArray();
                    }
                    if (img != null)
                    {
                        msgArray = System.Text.Encoding.UTF8.GetBytes(tcpString);
                        Byte[] pattern = System.Text.Encoding.UTF8.GetBytes(";IMAGE;");
                        // When there is no image, the literal ;IMAGE; placeholder is sent as it
                        // is.
                        msgArray = Replace(msgArray, pattern, img);

                    }
                }
                if (tcpString.Contains(";2IMAGE;"))
                {
                    img = null;
                    if (plate.m_byteSecImg != null)
                    {
                        System.Drawing.Image imgTmp = (System.Drawing.Bitmap)(new System.Drawing.ImageConverter().ConvertFrom(plate.m_byteSecImg));
                        System.IO.MemoryStream ms = new MemoryStream();
                        imgTmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);

                        img = ms.ToArray();
                    }
                    if (img != null)
                    {
                        // Replaces in msgArray, which keeps any ;IMAGE; replacement already made.
                        msgArray = Replace(msgArray, System.Text.Encoding.UTF8.GetBytes(";2IMAGE;"), img);

                    }
                }
                
                if (m_tcpServer != null)
                {
                    Byte[] rezerva = System.Text.Encoding.UTF8.GetBytes(tcpString);
                    Logger.Log("MSG= "+tcpString+"A1 = "+ msgArray.Length+" A2 = "+rezerva.Length);
                    // The sender returns an id for the queued message, which is used to ask for
                    // the reply to that message.
                    long messageId = m_tcpServer.SetMessageByte(msgArray, false);

                    Console.WriteLine(m_inp.m_id + "AF - " + tcpString + Environment.NewLine);
                    string ret2 = m_tcpServer.GetResponse(messageId);

                    // A reply is forwarded only for a real message id and non-empty text, wrapped
                    // in tags named by the input id, e.g. <3>reply</3>.
                    if (messageId != TcpVysielac.TcpServerZALVINIA.noMessage && !String.IsNullOrEmpty(ret2))
                    {
                        string retMsg = "<" + m_inp.m_id + ">" + ret2 + "</" + m_inp.m_id + ">";
                        m_connection.ResponseFromTcpAcquired(retMsg);
                    }

                }


                return msgArray;
            }
            catch (Exception e1)
            {
                Logger.Log("779->" + e1);
                return new byte[1];
            }
        }
        private void TryGetResponse()
        {

        }
        #region MyReplace
        /// <summary>
        /// Returns input with every non-overlapping occurrence of pattern, found left to right,
        /// replaced by replacement. It returns input unchanged for an empty pattern and null on an
        /// exception.
        /// </summary>
        static byte[] Replace(byte[] input, byte[] pattern, byte[] replacement)
        {
            try
            {
                if (pattern.Length == 0)
                {
                    return input;
                }
                List<byte> result = new List<byte>();
                int i = 0;
                // Stops where the pattern no longer fits; for input shorter than the pattern this
                // loop does not run and the tail loop copies everything.
                for (; i <= input.Length - pattern.Length; i++)
                {
                    bool isEqual = true;
                    for (int j = 0; j < pattern.Length; j++)
                    {
                        if (input[i + j] != pattern[j])
                        {
                            isEqual = false;
                            break;
                        }
                    }
                    if (isEqual)
                    {
                        result.AddRange(replacement);
                        // Skips the rest of the match, e.g. input xAB with pattern AB: x is
                        // copied, the match at 1 is replaced, and i ends at 3, so the tail loop
                        // adds nothing.
                        i += pattern.Length - 1;
                    }
                    else
                    {
                        result.Add(input[i]);
                    }
                }
                // Copies the last pattern-length-minus-one bytes that the search loop could not
                // start a match on.
                for (; i < input.Length; i++)
                {
                    result.Add(input[i]);
                }
                return result.ToArray();
            }
            catch (Exception ex)
            {

                return null;
            }
            
        }
        #endregion

        #region kamery

        /// <summary>
        /// A null camera is replaced by a default one; the camera is initialized when it is
        /// assigned.
        /// </summary>
        public void SetCamera(Camera camera)
        {
            if (camera == null) camera = new Camera();
            m_camera = camera;
            m_camera.Init();
        }
        /// <summary>
        /// Stores and initializes the second camera used by GetSecondImage and the delayed save.
        /// </summary>
        public void SetSecondCamera(Camera camera)
        {
            
            m_secondCamera = camera;
            m_secondCamera.Init();
        }
        /// <summary>
        /// Must be called before any decision or image save, since those use m_connection directly.
        /// </summary>
        public void SetConnection(ref IRPCService con)
        {
            
            m_connection = con;
        }
        public byte[] GetPicture()
        {
            if (m_camera != null)
                return m_camera.GetPicture();
            else return null;
        }
        public Image GetPictureImg()
        {
            if (m_camera != null)
                return m_camera.GetPictureImg();
            else return null;
        }

        /// <summary>
        /// Thread body: waits m_after seconds, then grabs and stores a frame from the second camera
        /// under the original ticks and plate.
        /// </summary>
        private void SaveSecondImageAfter(object prm)
        {
            try
            {
                PlateInfoAfter plate = (PlateInfoAfter)prm;
                System.Threading.Thread.Sleep(plate.m_after * 1000);
                SaveSecondImage(plate.m_ticks, plate.m_plate);
            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts one new thread per call, so the caller returns at once and the second frame is
        /// taken after the given number of seconds.
        /// </summary>
        public void GetSecondImageAfter(long ticks, int after, string plate)
        {
            try
            {
                if (m_secondCamera != null)
                {
                    PlateInfoAfter plateInfo = new PlateInfoAfter();
                    plateInfo.m_ticks = ticks;
                    plateInfo.m_id = m_inp.m_id;
                    plateInfo.m_after = after;
                    plateInfo.m_plate = plate;
                    Thread thrAfter = new Thread(new ParameterizedThreadStart(SaveSecondImageAfter));
                    thrAfter.Start(plateInfo);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }

        public byte[] GetSecondImage()
        {
            if (m_secondCamera != null)
                return m_secondCamera.GetPicture();
            else return null;

        }
        /// <summary>
        /// Stops both cameras and the TCP sender and releases the engine, in that order; an
        /// exception in one step skips the remaining steps.
        /// </summary>
        public void DeleteInput()
        {
            try
            {
                if (m_camera != null)
                {
                    m_camera.Stop();
                }
                if (m_secondCamera != null)
                {
                    m_secondCamera.Stop();
                }
                if (m_tcpServer != null) m_tcpServer.Stop();
                if (m_recognEngine != null)
                {
                    m_recognEngine.DeleteEngine();
                }
             

            }
            catch (Exception ex)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex.ToString());
            }
        }
        /// <summary>
        /// Stores a second-camera image under the given ticks and plate, flagged as second and
        /// without a plate region.
        /// </summary>
        protected void SaveSecImage(long ticks, byte[] img, string plate)
        {
            try
            {
                ImageInfoMsg imageInfo = new ImageInfoMsg();
                imageInfo.imgArray = img;
                imageInfo.ticks = ticks;
                imageInfo.id = m_inp.m_id;
                imageInfo.bSecond = true;
                imageInfo.plate = plate;
                m_connection.SaveImage(imageInfo);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }
        /// <summary>
        /// Takes a frame from the second camera right away and stores it as the second image for
        /// those ticks.
        /// </summary>
        public void SaveSecondImage(long ticks, string plate)
        {
            try
            {
                if (m_secondCamera != null)
                {

                    byte[] img = m_secondCamera.GetPicture();
                    SaveSecImage(ticks, img, plate);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }

        #endregion kamery
    }
}
