/*
 * Reads and writes string settings in three Windows registry keys picked by a type number, where 0
 * is the client key under the current user and 1 and 2 are the service and main keys under the
 * local machine. A missing value is filled in with a default, and that default is also stored back
 * into an existing key. The same key and value-name constants feed GetValue, SetValue and the
 * client, server-address, port and sound wrappers built on them. Static parsers turn XML
 * configuration nodes into free-flow, ITC and camera descriptions, and the XML parsers log
 * failures and return null. The rest declares protobuf message classes for permissions, record
 * updates and waiting orders.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using System.Collections.Generic;

namespace SPZCommons
{
    public static class Settings
    {
        /// <summary>
        /// Static rather than const, so it can be reassigned at run time; nothing in this class
        /// reads it.
        /// </summary>
        public static string m_autorefresh = "autorefresh";

        /// <summary>
        /// Subkey paths: the main and service roots open under the local machine hive (types 2 and
        /// 1), the client root under the current user (type 0).
        /// </summary>
        public const string m_rootMain = @"Software\ZalviniaGroup\MainService";
        public const string m_rootService = @"Software\ZalviniaGroup\SpzService";

        /// <summary>
        /// Value names in the registry; m_userKey and m_passKey are also used as XML element names
        /// in ParseCameras.
        /// </summary>
        public const string m_userKey = @"user";
        public const string m_passKey = @"password";
        public const string m_databaseKey = @"database";
        public const string m_serverKey = @"server";

        public const string m_mainServerKey = "mainServer";
        public const string m_rootClient = @"Software\ZalviniaGroup\SpzClient";
        public const string m_language = @"lang";
        public const string m_popups = @"popups";
        public const string m_remember = @"rememberMe";
        public const string m_autoLogin = @"autoLogin";
        public const string m_email = @"email";

        public const string m_rowcount = @"rowcount";

        public const string m_soundSetting = @"soundSetting";

        public const string m_soundFolder = @"soundFolder";

        /// <summary>
        /// GetServerPort falls back to m_serverPortDefault, which is converted to text and returned
        /// as a string.
        /// </summary>
        public const string m_serverPort = @"port";
        public const int m_serverPortDefault = 36363;

        /// <summary>
        /// The try block is empty, so calling this has no effect.
        /// </summary>
        public static void CreateValues()
        {
            try
            {
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "CreateValues") + ex);
            }
        }

        /// <summary>
        /// type picks the key: 0 is the client key under the current user, 1 the service key and 2
        /// the main key under the local machine. Any other number leaves regKey null and nothing is
        /// written. A missing key is created with read-write rights before the write. The value is
        /// stored as a string. Any exception, such as lacking rights to write under the local
        /// machine hive, is printed to the console and swallowed.
        /// </summary>
        public static void SetValue(string name, string value, int type)
        {
            try
            {
                RegistryKey regKey = null;
                if (type == 0)
                {
                    regKey = Registry.CurrentUser.OpenSubKey(m_rootClient, true);
                    if (regKey == null)
                        regKey = Registry.CurrentUser.CreateSubKey(m_rootClient, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else if (type == 1)
                {
                    regKey = Registry.LocalMachine.OpenSubKey(m_rootService, true);
                    if (regKey == null)
                        regKey = Registry.LocalMachine.CreateSubKey(m_rootService, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else if (type == 2)
                {
                    regKey = Registry.LocalMachine.OpenSubKey(m_rootMain, true);
                    if (regKey == null)
                        regKey = Registry.LocalMachine.CreateSubKey(m_rootMain, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                if (regKey == null) return; // nepodaril sa precitat registry !!!

                // using closes the key handle after the single write.
                using (regKey)
                    regKey.SetValue(name, value);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "SetValue") + ex);
            }
        }
        /// <summary>
        /// Shorthand for type 0; SetValue already catches everything, so this catch only guards the
        /// call itself.
        /// </summary>
        public static void SetValueClient(string name, string value)
        {
            try
            {
                SetValue(name, value, 0);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "SetValueClient") + ex);
            }
        }

        /// <summary>
        /// The result comes back through the ref parameter. The key is opened read-only. A missing
        /// key yields defValue without creating anything, but a missing value under an existing key
        /// is written with defValue, so later reads find it. An unknown type behaves like a missing
        /// key. If an exception reaches the outer catch, value keeps whatever it held on entry.
        /// </summary>
        public static void GetValue(string name, ref string value, string defValue, int type)
        {
            try
            {
                RegistryKey regKey = null;
                if (type == 0)
                    regKey = Registry.CurrentUser.OpenSubKey(m_rootClient);
                else if (type == 1)
                    regKey = Registry.LocalMachine.OpenSubKey(m_rootService);
                else if (type == 2)
                    regKey = Registry.LocalMachine.OpenSubKey(m_rootMain);

                if (regKey == null)
                {
                    value = defValue;
                    return;
                }

                try
                {
                    // RegistryKey.GetValue returns null for an absent name, so ToString throws and
                    // control moves to the catch; this is how a missing value is detected.
                    value = regKey.GetValue(name).ToString();
                }
                catch
                {
                    // The read-only handle is closed and the same key reopened writable so
                    // defValue can be stored as a string value.
                    regKey.Close();
                    if (type == 0)
                        regKey = Registry.CurrentUser.OpenSubKey(m_rootClient, true);
                    else if (type == 1)
                        regKey = Registry.LocalMachine.OpenSubKey(m_rootService, true);
                    else if (type == 2)
                        regKey = Registry.LocalMachine.OpenSubKey(m_rootMain, true);
                    regKey.SetValue(name, defValue, RegistryValueKind.String);
                    value = defValue;
                }
                finally
                {
                    // Closes whichever handle regKey holds now, which is the writable one when the
                    // catch ran.
                    regKey?.Close();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "GetValue") + ex);
            }
        }
        public static void GetValueClient(string name, ref string value, string defValue)
        {
            try
            {
                GetValue(name, ref value, defValue, 0);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "GetValueClient") + ex);
            }
        }

        /// <summary>
        /// type 2 reads the "server" value and every other type reads "mainServer". Both default to
        /// "", and that "" is stored when the value is missing.
        /// </summary>
        public static string GetServerAddress(int type)
        {
            try
            {
                string value = "";
                if (type == 2)
                {
                    GetValue(m_serverKey, ref value, value, type);
                }
                else
                    GetValue(m_mainServerKey, ref value, value, type);

                return value;
            }
            catch
            {
                return "";
            }
        }

        public static string GetServerPort(int type)
        {
            try
            {
                // "36363" serves both as the fallback result and as the text written to the key
                // when the port value is missing.
                string value = m_serverPortDefault.ToString();
                GetValue(m_serverPort, ref value, value, type);
                return value;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns a 4-slot array indexed by each freeFlow element's id, 0 to 3. Slots with no
        /// matching element stay null, and a later element with the same id replaces an earlier
        /// one. Elements whose id is missing, non-numeric or out of range are skipped. Other
        /// exceptions, such as a non-numeric activated attribute in Convert.ToInt32, are logged,
        /// and the whole result becomes null.
        /// </summary>
        public static FFinfo[] ParseFreeFlow(XmlNode xmlFF)
        {
            try
            {
                FFinfo[] arrayInputs = new FFinfo[4];

                XmlNodeList inputsList = xmlFF.SelectNodes("freeFlow");

                foreach (XmlNode xn in inputsList)
                {
                    FFinfo freeFlowInfo = new FFinfo();

                    // A missing activated attribute counts as 0.
                    string activated = xn.Attributes["activated"] != null ? xn.Attributes["activated"].Value : "0";
                    freeFlowInfo.m_activated = Convert.ToInt32(activated);

                    try
                    {
                        bool bRet = Int32.TryParse(xn.Attributes["id"].Value, out freeFlowInfo.m_id);
                        if (!bRet)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        // A missing id attribute throws on .Value; -1 sends the element to the
                        // range check below, which skips it.
                        freeFlowInfo.m_id = -1;
                    }
                    if (freeFlowInfo.m_id < 0 || freeFlowInfo.m_id > 3)//kvoli max gate 4 pocet camier volnych slepov 4
                    {
                        continue;
                    }
                    XmlNodeList inputList = xn.SelectNodes("input");
                    // Each input child overwrites m_input, so the last one is kept.
                    foreach (XmlNode xnn in inputList)//je tu len jeden input
                    {
                        freeFlowInfo.m_input = InputInfo.ParseFromXml(xnn);
                    }
                    arrayInputs[freeFlowInfo.m_id] = freeFlowInfo;
                }

                return arrayInputs;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                return null;
            }
        }
        /// <summary>
        /// Works like ParseFreeFlow, but with 8 slots and no upper bound check on id. An id of 8 or
        /// more throws on the array store, and the outer catch turns that into a logged null. ffC
        /// caps how many elements are accepted.
        /// </summary>
        public static ITCinfo[] ParseDahuaITC(XmlNode xmlFF, int ffC = 4)
        {
            try
            {
                ITCinfo[] arrayInputs = new ITCinfo[8];//max 8 kamier

                XmlNodeList inputsList = xmlFF.SelectNodes("dahuaitc");

                foreach (XmlNode xn in inputsList)
                {
                    ITCinfo itcInfo = new ITCinfo();

                    string activated = xn.Attributes["activated"] != null ? xn.Attributes["activated"].Value : "0";
                    itcInfo.m_activated = Convert.ToInt32(activated);

                    // secCameraMode defaults to 0, as activated does.
                    string secCameraMode = xn.Attributes["secCameraMode"] != null ? xn.Attributes["secCameraMode"].Value : "0";
                    itcInfo.m_sec_camera_mode = Convert.ToInt32(secCameraMode);


                    try
                    {
                        bool bRet = Int32.TryParse(xn.Attributes["id"].Value, out itcInfo.m_id);
                        if (!bRet)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        Logger.Log("FAIL_ITC_ffinfo_id>" + itcInfo.m_id);
                        itcInfo.m_id = -1;
                    }
                    // ffC drops for every element that reaches here, including those with a
                    // missing id. With the default of 4, the fifth such element takes it to -1, so
                    // that element and all later ones are skipped.
                    ffC--;
                    if (itcInfo.m_id < 0 || ffC < 0)
                    {
                        continue;
                    }
                    XmlNodeList inputList = xn.SelectNodes("input");
                    foreach (XmlNode xnn in inputList)//je tu len jeden input
                    {
                        itcInfo.m_input = InputInfo.ParseFromXml(xnn);
                    }
                    arrayInputs[itcInfo.m_id] = itcInfo;
                }

                return arrayInputs;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                return null;
            }
        }


        /// <summary>
        /// Builds one CameraInfo per camera child, in document order. An absent child element
        /// leaves that field at CameraInfo's own default. Unlike the array parsers, one bad res
        /// value ends the whole parse with null.
        /// </summary>
        public static List<CameraInfo> ParseCameras(XmlNode xmlCameras)
        {
            try
            {
                List<CameraInfo> arrayInputs = new List<CameraInfo>();

                XmlNodeList inputsList = xmlCameras.SelectNodes("camera");

                foreach (XmlNode xn in inputsList)
                {
                    CameraInfo cameraInfo = new CameraInfo();

                    XmlNode node = xn.SelectSingleNode("ip");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_IP = node.InnerText;
                        }
                        catch
                        {
                            cameraInfo.m_IP = "";
                        }
                    }

                    node = xn.SelectSingleNode("name");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_name = node.InnerText;
                        }
                        catch
                        {
                            cameraInfo.m_name = "";
                        }
                    }

                    node = xn.SelectSingleNode("picture");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_picturePath = node.InnerText;
                        }
                        catch
                        {
                            cameraInfo.m_picturePath = "";
                        }
                    }

                    node = xn.SelectSingleNode("stream");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.SetStreamPath(node.InnerText);
                        }
                        catch
                        {
                            cameraInfo.SetStreamPath(node.InnerText);
                        }
                    }

                    node = xn.SelectSingleNode(m_userKey);
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_user = node.InnerText;
                        }
                        catch
                        {
                            cameraInfo.m_user = "";
                        }
                    }

                    node = xn.SelectSingleNode(m_passKey);
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_password = node.InnerText;
                        }
                        catch
                        {
                            cameraInfo.m_password = "";
                        }
                    }
                    // An unparseable timeout becomes 3000; an absent one leaves the default.
                    node = xn.SelectSingleNode("timeout");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_timeout = int.Parse(node.InnerText);
                        }
                        catch
                        {
                            cameraInfo.m_timeout = 3000;
                        }
                    }
                    node = xn.SelectSingleNode("res");
                    if (node != null)
                    {
                        try
                        {
                            cameraInfo.m_res = node.InnerText;
                            // Splits on lowercase or uppercase x, so "1920x1080" gives m_resX 1920
                            // and m_resY 1080. Any other part count, as in "1080p" or "1x2x3",
                            // returns null for the whole list and drops cameras already parsed. A
                            // non-numeric part leaves that dimension at 0 from TryParse.
                            string[] resArr = cameraInfo.m_res.Split(new char[] { 'x', 'X' });
                            if (resArr.Length != 2) return null;

                            Int32.TryParse(resArr[0], out cameraInfo.m_resX);
                            Int32.TryParse(resArr[1], out cameraInfo.m_resY);
                        }
                        catch
                        {
                            cameraInfo.m_res = CameraInfo.defaultResolution;
                        }
                    }

                    // The nested nvr element is handed whole to NVRInfo.ParseFromXML.
                    XmlNode nvr = xn.SelectSingleNode("nvr");
                    if (nvr != null)
                    {
                        cameraInfo.m_nvrInfo = NVRInfo.ParseFromXML(nvr);
                    }
                    arrayInputs.Add(cameraInfo);
                }

                return arrayInputs;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                return null;
            }
        }

        /// <summary>
        /// Reads the client soundSetting value as comma-separated triples of sound-type number,
        /// sound file and plate: "1,a.wav,AB123,2,b.wav,CD456" gives two entries, each stamped with
        /// the current ticks. An empty string, a non-numeric type or a count that is not a multiple
        /// of three throws, and the result is an empty list, never a partial one. A missing value
        /// is also stored as "".
        /// </summary>
        public static List<CarNotificationSetting> ParseSoundSettings()
        {
            List<CarNotificationSetting> carNotificationSettings = new List<CarNotificationSetting>();
            string soundSetting = "";

            try
            {

                GetValueClient(m_soundSetting, ref soundSetting, "");
                string[] arr = soundSetting.Split(',');
                for (int x = 0; x < arr.Length; x += 3)
                {
                    // The parsed integer is cast to the enum without a range check. The second
                    // item of a triple becomes the sound file and the third the plate, matching
                    // the constructor order.
                    carNotificationSettings.Add(new CarNotificationSetting(
                        (Enum.ESPZNotificationSounds)(int.Parse(arr[x])),
                        DateTime.Now.Ticks,
                        arr[x + 1],
                        arr[x + 2]));
                }
            }
            catch (Exception)
            {
                return new List<CarNotificationSetting>();
            }

            return carNotificationSettings;
        }

    }

    /// <summary>
    /// One notification rule: the sound kind, the file to play, the plate it applies to and a tick
    /// stamp set by the creator.
    /// </summary>
    public class CarNotificationSetting
    {
        public Enum.ESPZNotificationSounds SoundType { get; set; }
        public string SoundFile { get; set; }
        public string Spz { get; set; }

        public long Ticks { get; set; }

        /// <summary>
        /// spz defaults to a single space when omitted.
        /// </summary>
        public CarNotificationSetting(Enum.ESPZNotificationSounds soundType, long ticks, string soundFile, string spz = " ")
        {
            this.SoundType = soundType;
            this.SoundFile = soundFile;
            this.Spz = spz;
            this.Ticks = ticks;
        }
    }

    /// <summary>
    /// protobuf-net contract: the ProtoMember numbers identify fields on the wire, so changing or
    /// reusing one breaks exchange with peers built against the current numbering.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class UserPermissions
    {
        [ProtoBuf.ProtoMember(1)]
        public string m_userName;
        [ProtoBuf.ProtoMember(2)]
        public int m_userRole;
        [ProtoBuf.ProtoMember(3)]
        public bool m_bEdit;
        [ProtoBuf.ProtoMember(4)]
        public bool m_bPopup;
        [ProtoBuf.ProtoMember(5)]
        public bool m_bGates;
        [ProtoBuf.ProtoMember(6)]
        public bool m_bCompanies;
        [ProtoBuf.ProtoMember(7)]
        public bool m_bDelete;
        [ProtoBuf.ProtoMember(8)]
        public string m_Gate;
        [ProtoBuf.ProtoMember(9)]
        public bool m_bPopupHold;
        [ProtoBuf.ProtoMember(10)]
        public string m_Company;

        /// <summary>
        /// Sets role 0 and every boolean permission to false.
        /// </summary>
        public UserPermissions()
        {
            m_userName = "";
            m_userRole = 0;
            m_bEdit = false;
            m_bPopup = false;
            m_bGates = false;
            m_bDelete = false;
            m_bCompanies = false;
            m_bPopupHold = false;
            m_Company = "'";
        }
    }

    /// <summary>
    /// Update payload; m_cp0 to m_cp4 are five string fields carried as members 6 to 10.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class UpdateRecordStruct
    {
        [ProtoBuf.ProtoMember(1)]
        public int m_id;
        [ProtoBuf.ProtoMember(2)]
        public string m_plate;
        [ProtoBuf.ProtoMember(3)]
        public string m_name;
        [ProtoBuf.ProtoMember(4)]
        public string m_company;
        [ProtoBuf.ProtoMember(5)]
        public string m_note;
        [ProtoBuf.ProtoMember(6)]
        public string m_cp0;
        [ProtoBuf.ProtoMember(7)]
        public string m_cp1;
        [ProtoBuf.ProtoMember(8)]
        public string m_cp2;
        [ProtoBuf.ProtoMember(9)]
        public string m_cp3;
        [ProtoBuf.ProtoMember(10)]
        public string m_cp4;
        [ProtoBuf.ProtoMember(11)]
        public string m_tableName;


        public UpdateRecordStruct()
        {
            // -1 marks that no record id has been set.
            m_id = -1;
            m_plate = "";
            m_name = "";
            m_company = "";
            m_note = "";
            m_cp0 = "";
            m_cp1 = "";
            m_cp2 = "";
            m_cp3 = "";
            m_cp4 = "";
            m_tableName = "";
        }
    }

    /// <summary>
    /// Reply with a success flag and a map from string keys to counts.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class WaitingOrdersMsg
    {
        [ProtoBuf.ProtoMember(1)]
        public bool bRet;
        [ProtoBuf.ProtoMember(2)]
        public Dictionary<string, int> m_list;

        public WaitingOrdersMsg()
        {
            bRet = false;
            // Created here, so the map is never null on a freshly constructed message.
            m_list = new Dictionary<string, int>();
        }
    }
}
