/*
 * Wraps another IRPCService and forwards every call to it, adding a connection probe in front of
 * most calls that return data. Those query-style methods first run TestConnection, which calls the
 * wrapped service's SPZTSSTESTCONNECTION and logs the elapsed seconds when the probe fails or
 * throws. If the probe does not pass, they return a fallback instead of calling through: a freshly
 * constructed message, false, -1 or an empty string. Methods returning void are forwarded without
 * the probe, so their exceptions reach the caller; WriteInput is the exception, printing them to
 * the console instead. The wrapper keeps no state beyond the wrapped connection.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Data.SqlClient;
using SPZCommons.Properties;
using Microsoft.VisualBasic;
using System.Data.OleDb;

namespace SPZCommons
{
    /// <summary>
    /// Implements the same interface it wraps, so it can stand in wherever an IRPCService is
    /// expected and callers need not know a probe is added.
    /// </summary>
    public class RPCMiddleLayer : IRPCService
    {
        /// <summary>
        /// The single collaborator, set once in the constructor and never replaced, so both the
        /// probe and the real call go to the same instance; a null argument is not checked and
        /// surfaces as a NullReferenceException on the first call.
        /// </summary>
        IRPCService m_connection;

        public RPCMiddleLayer(IRPCService conn)
        {
            m_connection = conn;
        }

        /// <summary>
        /// Returns true only when the wrapped probe returns true. A false answer is logged through
        /// Logger.Log together with an Exception marker; a thrown exception is swallowed and logged
        /// as plain text. Both log lines carry the elapsed seconds, so a probe answering after 2.5
        /// seconds logs 2.5.
        /// </summary>
        private bool TestConnection()
        {
            // Start of the measured interval; the difference with DateTime.Now at logging time
            // gives fractional seconds through TotalSeconds.
            DateTime start = DateTime.Now;
            try
            {
                if (Properties.Settings.Default.logsmore)
                {
                    
                }
                if (m_connection.SPZTSSTESTCONNECTION() == true)
                    return true;
                else
                {
                    Logger.Log(new Exception("ERROR"), "TestConnection FAIL: Test_duration: " + (DateTime.Now-start).TotalSeconds + Environment.NewLine);
                    return false;
                }
            }
            catch
            {
                Logger.Log("TestConnection F: Test_duration@: " + (DateTime.Now - start).TotalSeconds + Environment.NewLine);
                return false;
            }
        }

        /// <summary>
        /// Initialization and the connection-setting changes below are passed through unchanged and
        /// without a probe, so any exception they raise reaches the caller directly.
        /// </summary>
        public bool Init()
        {
            return m_connection.Init();
        }

        public void ActualizeSettings()
        {
            m_connection.ActualizeSettings();
        }

        public void ChangeUser(string sUser)
        {
            m_connection.ChangeUser(sUser);
        }

        public void ChangePassword(string sPass)
        {
            m_connection.ChangePassword(sPass);
        }

        public void ChangeDatabase(string sDatabase)
        {
            m_connection.ChangeDatabase(sDatabase);
        }
        public void ChangeServer(string sServer)
        {
            m_connection.ChangeServer(sServer);
        }

        public void CreateConString()
        {
            m_connection.CreateConString();
        }

        /// <summary>
        /// The only forwarded write that catches exceptions: a failure is printed to the console
        /// with this type's full name and then dropped, so the caller gets no signal that the input
        /// was not stored.
        /// </summary>
        public void WriteInput(long inputTime, PlateInfo plate, string inputName, int inList, string name, string company, string note, string gate, bool allow, int emergency)
        {
            try
            {
                m_connection.WriteInput(inputTime, plate, inputName, inList, name, company, note, gate, allow, emergency);
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Unlike WriteInput, exceptions thrown by WriteOutput propagate to the caller.
        /// </summary>
        public void WriteOutput(PlateInfo plate, long outputTime, string outputGate, int parkPrice, bool allow, int inList, string name, string company, string note, int emergency)
        {
            m_connection.WriteOutput(plate, outputTime, outputGate, parkPrice, allow, inList, name, company, note, emergency);
        }

        /// <summary>
        /// Goes through TestConnection rather than straight to the wrapped probe, so this call
        /// never throws, and every failure is logged with its duration.
        /// </summary>
        public bool SPZTSSTESTCONNECTION()
        {
            return TestConnection();
        }


        public void DelCarFromCustomTable(int id_rec, string tablename)
        {
            m_connection.DelCarFromCustomTable(id_rec, tablename);
        }
        public void DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate)
        {
            m_connection.DelFromWCAndInsertToCDIorCDOafterInput(plate, gate);
        }
        public void DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate)
        {
            m_connection.DelFromWCAndInsertToCDIorCDOafterOutput(plate, gate);
        }

        /// <summary>
        /// Write paths like this one skip the probe; when the connection is down, whatever the
        /// wrapped service does on failure is what the caller sees.
        /// </summary>
        public void WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver)
        {
            m_connection.WriteWaitingCar(ticks, plate, gateId, gateType, driver);
        }

        /// <summary>
        /// Pattern for every probed query: one probe call and then the real call, so each query
        /// makes two calls on the wrapped service. On a failed probe the caller gets a
        /// default-constructed OutputCandidateMsg and has to treat it as no result.
        /// </summary>
        public OutputCandidateMsg GetCandidateForOutput(string plate)
        {
            if (TestConnection())
                return m_connection.GetCandidateForOutput(plate);
            else
                return new OutputCandidateMsg();
        }


        public RetClass GetRealTimeTicks(string hwToken, string macAddress, string ip)
        {
            if (TestConnection())
                return m_connection.GetRealTimeTicks(hwToken, macAddress,ip);
            else
                return new RetClass();
        }

        /// <summary>
        /// The only probed query that also logs on success, so every settings fetch adds one log
        /// line whichever way the probe goes.
        /// </summary>
        public GetSettingsMsg GetSettings(int typeOfSettings, string hwToken, string macAddress, string ip)
        {
            if (TestConnection())
            {
                Logger.Log("TestConnection ok"+Environment.NewLine);
                return m_connection.GetSettings(typeOfSettings, hwToken, macAddress, ip);
            }
            else
            {
                Logger.Log("TestConnection false" + Environment.NewLine);
                return new GetSettingsMsg();
            }
        }

        public void WriteNewSettings(string newSettings, int typeOfSettings, string macAddress)
        {
            m_connection.WriteNewSettings(newSettings, typeOfSettings, macAddress);
        }

        public GetTableMSG GetTableAsDataset(string tableName)
        {
            if (TestConnection())
                return m_connection.GetTableAsDataset(tableName);
            else
                return new GetTableMSG();
        }
        /// <summary>
        /// Boolean operations report a failed probe as false, the same value as a failed operation,
        /// so the caller cannot tell the two cases apart.
        /// </summary>
        public bool SetTableAsDataset(GetTableMSG gtm)
        {
            if (TestConnection())
                return m_connection.SetTableAsDataset(gtm);
            else
                return false;
        }
        public bool DelRowsFromTableAsDataset(GetTableMSG retMsg)
        {
            if (TestConnection())
                return m_connection.DelRowsFromTableAsDataset(retMsg);
            else
                return false;
        }

        /// <summary>
        /// The SQL text is passed to the wrapped service unchanged; this layer does not inspect it.
        /// </summary>
        public GetTableMSG GetTableAsDatasetCustom(string sql)
        {
            if (TestConnection())
                return m_connection.GetTableAsDatasetCustom(sql);
            else
                return new GetTableMSG();
        }

        public GetListMsg GetList(int listType)
        {
            if (TestConnection())
                return m_connection.GetList(listType);
            else
                return new GetListMsg();
        }

        public GetCompaniesMsg GetCompanies()
        {
            if (TestConnection())
                return m_connection.GetCompanies();
            else
                return new GetCompaniesMsg();
        }

        public void UpdateOnePass(int listType, string plate, int value)
        {
            m_connection.UpdateOnePass(listType, plate, value);
        }

        public GetTableMSG GetFirstWaiting(string gates)
        {
            if (TestConnection())
                return m_connection.GetFirstWaiting(gates);
            else
                return new GetTableMSG();
        }

        public bool DeleteWaitingCar(int id, int action, string plate)
        {
            if (TestConnection())
                return m_connection.DeleteWaitingCar(id, action, plate);
            else
                return false;
        }

        public bool StillExistWaitingCar(int id)
        {
            if (TestConnection())
                return m_connection.StillExistWaitingCar(id);
            else
                return false;
        }

        public void WriteWaitingOrder(long ticks, string gateID, int emergency)
        {
            m_connection.WriteWaitingOrder(ticks, gateID, emergency);
        }

        public bool DeleteWaitingOrder(string gateID)
        {
            if (TestConnection())
                return m_connection.DeleteWaitingOrder(gateID);
            else
                return false;
        }

        public WaitingOrdersMsg GetWaitingOrders()
        {
            if (TestConnection())
                return m_connection.GetWaitingOrders();
            else
                return new WaitingOrdersMsg();
        }

        /// <summary>
        /// -1 marks a failed probe here, as it does in CreateUser, DeleteUser,
        /// GetCountofSizeSPZupdateFile and GetCountofSelect; any result from the wrapped service is
        /// returned as it comes.
        /// </summary>
        public int CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip)
        {
            if (TestConnection())
                return m_connection.CheckDatabase(dtbVersion, dtbMinVersion, hwToken, macAddress, ip);
            else
                return -1;
        }

        /// <summary>
        /// On a failed probe the returned ServersInfo has bRet false and an empty list, both set by
        /// its constructor.
        /// </summary>
        public ServersInfo GetServersInfo()
        {
            if (TestConnection())
                return m_connection.GetServersInfo();
            else
                return new ServersInfo();
        }

        public void SaveImage(ImageInfoMsg msg)
        {
            m_connection.SaveImage(msg);
        }

        public ImageInfoMsg GetImage(ImageInfoMsg msg)
        {
            if (TestConnection())
                return m_connection.GetImage(msg);
            else
                return new ImageInfoMsg();
        }

        public ImagesInfoMsg GetImages(ImageInfoMsg msg)
        {
            if (TestConnection())
                return m_connection.GetImages(msg);
            else
                return new ImagesInfoMsg();
        }

        public UserPermissions CheckUser(string userName, string hashPass)
        {
            if (TestConnection())
                return m_connection.CheckUser(userName, hashPass);
            else
                return new UserPermissions();
        }

        public bool UpdateRecord(UpdateRecordStruct uStruct)
        {
            if (TestConnection())
                return m_connection.UpdateRecord(uStruct);
            else
                return false;
        }

        public int CreateUser(string userName, int role, string hashPass,
    bool edit, bool popup, bool gates,
    bool delete, bool companies,
    string gateList,
    bool popuphold,
    string company
            )
        {
            if (TestConnection())
                return m_connection.CreateUser(userName, role, hashPass,
    edit, popup, gates,
    delete, companies,
    gateList,
    popuphold,
    company);
            else
                return -1;
        }

        public int DeleteUser(string userName, int id)
        {
            if (TestConnection())
                return m_connection.DeleteUser(userName, id);
            else
                return -1;
        }

        /// <summary>
        /// The password change is forwarded without a probe, unlike CheckUser and CreateUser.
        /// </summary>
        public void ChangeUserPass(string userName, string hashPass)
        {
            m_connection.ChangeUserPass(userName, hashPass);
        }

        public void WriteLog(string message, string id, long ticks, int msgType, string dateTime)
        {
            m_connection.WriteLog(message, id, ticks, msgType, dateTime);
        }

        public bool DelFromCWOandInsertToCarResults(int id_new, int id_old, string txtPlate,
            string txtCompany, string txtName, string txtNote, long mTicks, string mGateId)
        {
            if (TestConnection())
                return m_connection.DelFromCWOandInsertToCarResults(id_new, id_old, txtPlate,
                    txtCompany, txtName, txtNote, mTicks, mGateId);
            else
                return false;
        }

        public void InsertToCWOorCR(int id, string txtPlate,
            string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
        {
            m_connection.InsertToCWOorCR(id, txtPlate,
                txtCompany, txtName, txtNote, mTicks, mGateId, tablename);
        }

        public void InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed)
        {
            m_connection.InsertToOtherTables(idOfNewrec, table, plate, action, WhyNotAllowed);
        }

        public bool InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName,
            string txtNote, long mTicks, string mGateId, string tablename)
        {
            if (TestConnection())
                return m_connection.InsertToCR_WithoutIn(txtPlate, txtCompany, txtName,
            txtNote, mTicks, mGateId, tablename);
            else
                return false;
        }

        /// <summary>
        /// Forwarded without a probe, and the SQL text is passed unchanged.
        /// </summary>
        public void CustomExecuteNonQuery(string sql)
        {
            m_connection.CustomExecuteNonQuery(sql);
        }

        public bool SaveCompanies(GetTableMSG gtm)
        {
            if (TestConnection())
                return m_connection.SaveCompanies(gtm);
            else
                return false;
        }

        public void MoveToMirror(int days, int mirrorDays)
        {
            m_connection.MoveToMirror(days, mirrorDays);
        }

        public void DeleteImages(int days, string dir)
        {
            m_connection.DeleteImages(days, dir);
        }

        public void UpdateVersionOfSPZserver(string hwToken, string version)
        {
            m_connection.UpdateVersionOfSPZserver(hwToken, version);
        }

        /// <summary>
        /// The version queries return an empty string on a failed probe.
        /// </summary>
        public string GetVersionOfSPZserver(string hwToken)
        {
            if (TestConnection())
                return m_connection.GetVersionOfSPZserver(hwToken);
            else
                return "";
        }

        public string GetVersionOfMainServer()
        {
            if (TestConnection())
                return m_connection.GetVersionOfMainServer();
            else
                return "";
        }

        public string GetLatestVersion()
        {
            if (TestConnection())
                return m_connection.GetLatestVersion();
            else
                return "";
        }

        /// <summary>
        /// Each update-transfer call below is probed on its own, so if the connection drops
        /// partway, one chunk call returns false, -1 or an empty string after earlier calls have
        /// succeeded.
        /// </summary>
        public bool PastePartOfUpdateFile(string file, int size, string Filename)
        {
            if (TestConnection())
                return m_connection.PastePartOfUpdateFile(file, size, Filename);
            else
                return false;
        }

        public bool CheckSumAndInstall(long kb, int id)
        {
            if (TestConnection())
                return m_connection.CheckSumAndInstall(kb, id);
            else
                return false;
        }

        public int GetCountofSizeSPZupdateFile()
        {
            if (TestConnection())
                return m_connection.GetCountofSizeSPZupdateFile();
            else
                return -1;
        }

        public string DownloadPartOfSpzserverUpdate(int count)
        {
            if (TestConnection())
                return m_connection.DownloadPartOfSpzserverUpdate(count);
            else
                return "";
        }

        public void DelFromSettingsFromSettings(string mac, int type)
        {
            m_connection.DelFromSettingsFromSettings(mac, type);
        }

        public void SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast)
        {
            m_connection.SaveCustomParam(data,gateID, paramNumber, inputType, bIfLast);
        }

        public long GetCountofSelect(string str)
        {
            if (TestConnection())
                return m_connection.GetCountofSelect(str);
            else
                return -1;
        }

        /// <summary>
        /// Two distinct results without a token: a reachable service returning null yields an empty
        /// string, while a failed probe yields the text -99 built by string concatenation, so
        /// callers can tell the two cases apart.
        /// </summary>
        public string GetHWTokenORFail(string ip)
        {
            if (TestConnection())
                return m_connection.GetHWTokenORFail(ip) ?? "";
            else
                return "" + -99;
        }

        /// <summary>
        /// Forwarded without a probe, like RestartSPZserver below.
        /// </summary>
        public void ResponseFromTcpAcquired(string responseString)
        {
            m_connection.ResponseFromTcpAcquired(responseString);
        }

        public void RestartSPZserver()
        {
            m_connection.RestartSPZserver();
        }
    }
}
