using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using SPZCommons;

namespace SPZServerSerivce
{
    /// <summary>
    /// The service's worker: connects to the database, reads the settings, judges the licence and
    /// builds the gate inputs; it rebuilds them on new settings and tears them down on Stop.
    /// </summary>
    class MainThread
    {
        /// <summary>
        /// The database version this service speaks and the oldest it accepts, as Connection's own.
        /// </summary>
        private const int m_dtbVersion = 1;
        private const int m_dtbMinVersion = 1;
        /// <summary>
        /// Devices of each kind (0 relay polling, 1 TCP messages, 2 serial) by BarixInfo.m_id.
        /// </summary>
        private const int m_kinds = 3;
        private const int m_devicesOfKind = 4;

        // Read by the inputs (GeneralInput); replaced whole on every reload, never changed in place.
        public static int m_parkingSize = int.MaxValue;
        public static Dictionary<string, int> m_companies = null;
        public static string m_fileFormat = "yyyy_MM_dd";
        public static string m_pictureFormat = "";
        private static Dictionary<string, DriverInfo> m_whiteList = new Dictionary<string, DriverInfo>();
        private static Dictionary<string, DriverInfo> m_blackList = new Dictionary<string, DriverInfo>();

        internal Barix[][] m_barixs;
        internal DahuaCamera_inp[] m_itcs = new DahuaCamera_inp[8];
        internal Dictionary<string, Camera> m_cameras = new Dictionary<string, Camera>();
        internal Dictionary<string, Pair> m_pairs = new Dictionary<string, Pair>();
        internal Dictionary<string, BarixIndex> m_folderToBarixIndex = new Dictionary<string, BarixIndex>();
        internal Dictionary<string, BarixComunication> m_barixsComunicators = new Dictionary<string, BarixComunication>();
        internal int m_license = 0;
        internal int m_licenseCount = 0;

        private readonly object m_lock = new object();
        private Connection m_db = null;
        internal IRPCService m_connection = null;
        private RecognitionSetting m_settings = new RecognitionSetting();
        private string m_hwToken = "";
        private string m_mac = "";
        private string m_ip = "";
        private string m_logId = null;
        private Folder m_folder = new Folder("");
        private readonly System.Timers.Timer m_pollTimer = new System.Timers.Timer(Input.defaultTimeout);

        public MainThread()
        {
            m_barixs = new Barix[m_kinds][];
            for (int kind = 0; kind < m_kinds; kind++)
                m_barixs[kind] = new Barix[m_devicesOfKind];
            m_pollTimer.Elapsed += OnPoll;
        }

        public static string LogDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs") + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// 0 once the inputs are built; 1 (retry) while the database cannot be reached.
        /// </summary>
        public int Init()
        {
            lock (m_lock)
            {
                try
                {
                    if (m_logId == null)
                        InitLog("");
                    m_hwToken = ServerCommon.GenerateHWToken();
                    m_mac = ServerCommon.GetMacAddress();
                    m_ip = GetLocalAddress();
                    string server = Connect();
                    int settingsId = m_connection.CheckDatabase(m_dtbVersion, m_dtbMinVersion, m_hwToken, m_mac, m_ip);
                    if (settingsId == -1)
                    {
                        Logger.Log("MainThread: the database on " + server + " cannot be reached, retrying");
                        return 1;
                    }
                    InitLog(settingsId.ToString());
                    Logger.Log("MainThread: connected to " + server + ", settings id " + settingsId);

                    RecognitionSetting settings = ReadSettings();
                    string numbers;
                    int license = ServerCommon.VerifyLicence(out numbers, m_connection.GetSettings(7, m_hwToken, m_mac, m_ip).m_settings);
                    LogLicence(license);
                    Build(settings, license, ParseCount(numbers));
                    return 0;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "MainThread.Init");
                    return 1;
                }
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                TearDown();
                Logger.Log("MainThread: stopped");
                Logger.WriteAndClearBufferAppendstring();
            }
        }

        /// <summary>
        /// Reads everything again (the main server too) and rebuilds the inputs.
        /// </summary>
        public void OnNewSettings()
        {
            Logger.Log("MainThread: new settings");
            Init();
        }

        /// <summary>
        /// Judges the licence again and rebuilds the inputs when its type or count changed.
        /// </summary>
        public void CheckLicense()
        {
            lock (m_lock)
            {
                try
                {
                    if (m_connection == null)
                        return;
                    string numbers;
                    int license = ServerCommon.VerifyLicence(out numbers, m_connection.GetSettings(7, m_hwToken, m_mac, m_ip).m_settings);
                    LogLicence(license);
                    int count = ParseCount(numbers);
                    if (license != m_license || count != m_licenseCount)
                        Build(m_settings, license, count);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "MainThread.CheckLicense");
                }
            }
        }

        /// <summary>
        /// The one step that builds the inputs: cameras, pairs and the devices of the three kinds,
        /// behind the licence type and count it is given. What was built before is torn down first.
        /// </summary>
        internal void Build(RecognitionSetting settings, int license, int count)
        {
            lock (m_lock)
            {
                TearDown();
                m_settings = settings;
                m_license = license;
                m_licenseCount = count;

                foreach (KeyValuePair<string, CameraInfo> camera in settings.m_cameraList)
                    m_cameras[camera.Key] = new Camera(camera.Value);

                // All inputs of one pairing share one Pair, which tells them apart by their ids.
                foreach (PairingInfo pairing in settings.m_pairingList.Values)
                {
                    Pair pair = new Pair(pairing);
                    foreach (string id in new[] { pairing.m_firstGate, pairing.m_secondGate, pairing.m_signalGate1, pairing.m_signalGate2, pairing.m_resetSignal })
                        if (!string.IsNullOrEmpty(id))
                            m_pairs[id] = pair;
                }

                BarixInfo[][] devices = { settings.m_barixList, settings.m_TCPList, settings.m_COMList };
                for (int kind = 0; kind < m_kinds; kind++)
                {
                    for (int id = 0; id < m_devicesOfKind; id++)
                    {
                        // A list that failed to parse is null, and a missing device or input too.
                        BarixInfo info = devices[kind] == null ? null : devices[kind][id];
                        if (info == null || !info.m_bActive)
                            continue;
                        for (int slot = 0; slot < info.m_inputs.Length; slot++)
                            if (info.m_inputs[slot] == null)
                                info.m_inputs[slot] = new InputInfo();

                        Barix barix = new Barix(kind);
                        barix.m_refConnection = m_connection;
                        barix.SetServerMode(info.m_isTCPServer);
                        barix.OnNewSettings(info, m_cameras, license, m_pairs, ref m_folderToBarixIndex, ref count, ref m_barixsComunicators);
                        m_barixs[kind][id] = barix;
                    }
                }
                // The ITC lanes come after the Barix devices, whose relay boards they borrow by address.
                for (int id = 0; settings.m_ITClist != null && id < m_itcs.Length; id++)
                {
                    if (settings.m_ITClist[id] == null || settings.m_ITClist[id].m_activated == (int)SPZCommons.Enum.ESPZItcState.Disabled)
                        continue;
                    m_itcs[id] = new DahuaCamera_inp { m_refConnection = m_connection };
                    m_itcs[id].OnNewSettings(settings.m_ITClist[id], m_cameras, license, m_pairs, m_folderToBarixIndex, ref m_barixsComunicators);
                }
                m_folder = new Folder(settings.m_folderPath ?? "");
                m_pollTimer.Start();
                Logger.Log("MainThread: built " + m_folderToBarixIndex.Count + " inputs, licence " + license + ", " + count + " of " + m_licenseCount + " left");
            }
        }

        /// <summary>
        /// Any valid licence allows every engine: the code holds no table of which licence type
        /// allows which engine. An input without an engine (eError) is never allowed.
        /// </summary>
        public static bool IsEngineAllowed(int license, int engineVersion)
        {
            return license != (int)ESPZLicenseType.eNoLicense && engineVersion != (int)ESPZEngineVersion.eError;
        }

        /// <summary>
        /// The blacklist first; a whitelisted driver counts only inside his dates and times. The
        /// list entry is copied into driverInfo.
        /// </summary>
        public static ESPZInList IsInList(string plate, ref DriverInfo driverInfo, DateTime now)
        {
            Dictionary<string, DriverInfo> whiteList = m_whiteList, blackList = m_blackList;
            DriverInfo entry;
            string key = (plate ?? "").ToUpper();
            if (blackList.TryGetValue(key, out entry))
            {
                entry.CopyTo(driverInfo);
                return ESPZInList.eInBlacklist;
            }
            if (whiteList.TryGetValue(key, out entry) && entry.CheckTime(now))
            {
                entry.CopyTo(driverInfo);
                return ESPZInList.eInWhitelist;
            }
            return ESPZInList.eNotInList;
        }

        /// <summary>
        /// Settings types 1 (inputs), 15 (server) and the lists and companies; the statics take the
        /// new values. Missing settings leave their defaults.
        /// </summary>
        private RecognitionSetting ReadSettings()
        {
            RecognitionSetting settings = new RecognitionSetting();
            GetSettingsMsg inputs = m_connection.GetSettings(1, m_hwToken, m_mac, m_ip);
            if (inputs.bRet)
                RecognitionSetting.GetSettings(inputs.m_settings, settings);
            Logger.Log("MainThread: input settings " + (inputs.bRet ? "read" : "missing"));

            ServerInfo server = new ServerInfo();
            GetSettingsMsg serverSettings = m_connection.GetSettings(15, m_hwToken, m_mac, m_ip);
            if (serverSettings.bRet)
                server.ParseFromXml(serverSettings.m_settings);
            // -1 is ServerCommon.NoRestrict: no limit on the parking's size.
            m_parkingSize = server.m_parkingMax == ServerCommon.NoRestrict ? int.MaxValue : server.m_parkingMax;
            m_fileFormat = server.m_FileFormat;
            m_pictureFormat = server.m_pictureFormat ?? "";
            m_db.SetFileFormat(server.m_FileFormat);
            m_db.SetPictureFormat(m_pictureFormat);
            m_db.SetWriteIntoPicture(server.m_writeIntoPicture);
            // Without server settings the images stay where InitMainServer put them.
            if (serverSettings.bRet)
                m_db.SetImageDirectory(server.m_PicturePath);

            m_whiteList = m_connection.GetList(1).m_list;
            m_blackList = m_connection.GetList(2).m_list;
            m_companies = m_connection.GetCompanies().m_list;
            Logger.Log("MainThread: " + m_whiteList.Count + " whitelisted, " + m_blackList.Count + " blacklisted, " + (m_companies == null ? 0 : m_companies.Count) + " companies");
            return settings;
        }

        /// <summary>
        /// The database named by the registry (HKLM\...\MainService); the main server's host, when
        /// -server has set one, takes the place of its server. Returns the server's host.
        /// </summary>
        private string Connect()
        {
            if (m_db == null)
            {
                m_db = new Connection();
                m_db.InitMainServer("SPZServerService");
                m_connection = new RPCMiddleLayer(m_db);
            }
            else
                m_db.ActualizeSettings();
            string mainServer = SPZCommons.Settings.GetServerAddress(1);
            if (mainServer != "")
                m_db.ChangeServer(mainServer);
            return mainServer != "" ? mainServer : SPZCommons.Settings.GetServerAddress(2);
        }

        /// <summary>
        /// Each image of the folder goes to its input (the one onlyOneName names, else the input
        /// whose id begins the file's name, as the inputs name their saved images) and is deleted;
        /// each waiting order opens its gate (a Barix slot or an ITC lane) and is deleted. Those for
        /// no built input stay.
        /// </summary>
        private void OnPoll(object source, ElapsedEventArgs e)
        {
            if (!Monitor.TryEnter(m_lock))
                return;
            try
            {
                int slot;
                Barix barix;
                foreach (string file in m_folder.GetFiles() ?? new string[0])
                {
                    string name = Path.GetFileName(file);
                    string id = m_settings.m_onlyOneInput ? m_settings.m_oneInputName : m_folderToBarixIndex.Keys.Where(k => name.StartsWith(k + "_")).OrderByDescending(k => k.Length).FirstOrDefault();
                    if ((barix = BuiltInput(id, out slot)) == null)
                        continue;
                    barix.ProcessFolderInput(slot, file);
                    File.Delete(file);
                }
                foreach (KeyValuePair<string, int> order in m_connection.GetWaitingOrders().m_list)
                {
                    BarixIndex index;
                    if ((barix = BuiltInput(order.Key, out slot)) != null)
                        barix.ProcessWaitingOrder(slot, order.Value);
                    else if (m_folderToBarixIndex.TryGetValue(order.Key, out index) && index.m_inputType == 3)
                        m_itcs[index.m_barixIndex].ProcessWaitingOrder(index.m_inputIndex, order.Value);
                    else
                        continue;
                    m_connection.DeleteWaitingOrder(order.Key);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MainThread.OnPoll");
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }

        /// <summary>
        /// The device that built the input and its slot, or null. Its index's type 2 is a TCP-message
        /// device, 0 a relay-polling or a serial one, told apart by the settings that hold the id.
        /// </summary>
        private Barix BuiltInput(string id, out int slot)
        {
            BarixIndex index;
            slot = -1;
            if (id == null || !m_folderToBarixIndex.TryGetValue(id, out index))
                return null;
            slot = index.m_inputIndex;
            BarixInfo[][] devices = { m_settings.m_barixList, m_settings.m_TCPList, m_settings.m_COMList };
            foreach (int kind in index.m_inputType == 2 ? new[] { 1 } : index.m_inputType == 0 ? new[] { 0, 2 } : new int[0])
                if (devices[kind] != null && devices[kind][index.m_barixIndex] != null && devices[kind][index.m_barixIndex].m_inputs[slot]?.m_id == id)
                    return m_barixs[kind][index.m_barixIndex];
            return null;
        }

        private void TearDown()
        {
            m_pollTimer.Stop();
            m_folder.DeleteInput();
            foreach (Barix[] barixs in m_barixs)
            {
                for (int id = 0; id < barixs.Length; id++)
                {
                    if (barixs[id] == null)
                        continue;
                    barixs[id].Stop();
                    barixs[id].DeleteInputs();
                    barixs[id] = null;
                }
            }
            foreach (DahuaCamera_inp itc in m_itcs)
                if (itc != null)
                    itc.DeleteInputs();
            m_itcs = new DahuaCamera_inp[m_itcs.Length];
            // The devices fill these with Add, so every build starts them anew.
            m_cameras = new Dictionary<string, Camera>();
            m_pairs = new Dictionary<string, Pair>();
            m_folderToBarixIndex = new Dictionary<string, BarixIndex>();
            m_barixsComunicators = new Dictionary<string, BarixComunication>();
        }

        /// <summary>
        /// The log starts before the database is reached; the settings id names it once known.
        /// </summary>
        private void InitLog(string id)
        {
            if (m_logId == id)
                return;
            m_logId = id;
            Logger.Init(LogDirectory, id, m_connection);
        }

        private void LogLicence(int license)
        {
            if (license != (int)ESPZLicenseType.eNoLicense)
                Logger.Log("MainThread: licence type " + license);
            else
                Logger.Log("MainThread: no valid licence" + (m_hwToken == "" ? " (no hardware token: WMI is missing)" : "") + ", only inputs that need none are built");
        }

        private static int ParseCount(string numbers)
        {
            int count;
            return int.TryParse(numbers, out count) ? count : 0;
        }

        private static string GetLocalAddress()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address == null ? "" : address.ToString();
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MainThread.GetLocalAddress");
                return "";
            }
        }
    }
}
