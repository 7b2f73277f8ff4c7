/*
 * Defines the operations a caller uses to drive the parking service: connection setup, entry and
 * exit records, waiting cars and orders, lists, settings, users, images, logs and update transfer.
 * WriteInput and WriteOutput write entries and exits, and their inList int follows the 0/1/2
 * numbering of ESPZInList. The two take their arguments in different orders, with time before
 * plate in WriteInput and plate first in WriteOutput. Name, company and note are adjacent strings
 * in both, so swapping them still compiles.
 */
using ProtoBuf;
using ProtoBuf.Meta;

namespace SPZCommons
{
    public interface IRPCService
    {
        bool Init();
        void ActualizeSettings();
        /// <summary>
        /// Neither the Change methods nor CreateConString return anything, so whatever they set or
        /// build is held by the implementation between calls.
        /// </summary>
        void ChangeUser(string sUser);
        void ChangePassword(string sPass);
        void ChangeDatabase(string sDatabase);
        void ChangeServer(string sServer);
        void CreateConString();
        /// <summary>
        /// Funkcia <c>WriteInput</c> zapisuje vstup auta do databázy
        /// </summary>
        ///<param name="inputTime">Cas zachytenia ŠPZ</param>
        ///<param name="plate">Zachytená ŠPZ</param>
        ///<param name="inList">NaN = 0, White = 1, Black = 2</param>
        ///<param name="name">Meno osoby, ak bola nájdená v zozname</param>
        ///<param name="company">Firma, ak bola nájdená v zozname</param>
        ///<param name="note">Pozn. osoby, ak bola nájdená v zozname</param>
        ///<param name="gate">Opisný názov vstupu</param>
        ///<param name="allow">Auto sa do parkoviska vpustilo, alebo nevpustilo</param>
        void WriteInput(
            long inputTime,
            PlateInfo plate,
            string inputName,
            int inList,
            string name,
            string company,
            string note,
            string gate,
            bool allow,
            int emergency);

        /// <summary>
        /// Funkcia <c>WriteOutput</c> zapisuje výstup auta do databázy, následne vypočíta cenu podla IntervalPriceTable a aj s danou cenou pokračuje v zápise
        /// </summary>
        ///<param name="outputTime">Cas zachytenia ŠPZ</param>
        ///<param name="plate">Zachytená ŠPZ</param>
        ///<param name="inList">NaN = 0, White = 1, Black = 2</param>
        ///<param name="name">Meno osoby, ak bola nájdená v zozname</param>
        ///<param name="company">Firma, ak bola nájdená v zozname</param>
        ///<param name="note">Pozn. osoby, ak bola nájdená v zozname</param>
        ///<param name="allow">Auto sa povolilo odísť alebo nie</param>
        void WriteOutput(PlateInfo plate,
            long outputTime,
            string outputGate,
            int parkPrice,
            bool allow,
            int inList,
            string name,
            string company,
            string note,
            int emergency);

        bool SPZTSSTESTCONNECTION();

        void DelCarFromCustomTable(int id_rec, string tablename);
        /// <summary>
        /// The Input and Output variants take the same plate and gate strings, so only the choice
        /// of method tells them apart.
        /// </summary>
        void DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate);
        void DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate);
        void WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver);
        OutputCandidateMsg GetCandidateForOutput(string plate);
        /// <summary>
        /// GetRealTimeTicks, GetSettings and CheckDatabase take the same hwToken, macAddress and ip
        /// triple, while GetHWTokenORFail starts from the ip alone.
        /// </summary>
        RetClass GetRealTimeTicks(string hwToken, string macAddress, string ip);
        GetSettingsMsg GetSettings(int typeOfSettings, string hwToken, string macAddress, string ip);
        void WriteNewSettings(string newSettings, int typeOfSettings, string macAddress);
        /// <summary>
        /// SetTableAsDataset, DelRowsFromTableAsDataset and SaveCompanies accept the same
        /// GetTableMSG type that the Get methods return, and each reports its result as a bool.
        /// </summary>
        GetTableMSG GetTableAsDataset(string tableName);
        bool SetTableAsDataset(GetTableMSG gtm);
        bool DelRowsFromTableAsDataset(GetTableMSG retMsg);
        /// <summary>
        /// GetTableAsDatasetCustom, CustomExecuteNonQuery and GetCountofSelect take whole SQL text
        /// rather than separate values.
        /// </summary>
        GetTableMSG GetTableAsDatasetCustom(string sql);
        GetListMsg GetList(int listType);
        GetCompaniesMsg GetCompanies();
        void UpdateOnePass(int listType, string plate, int value);
        GetTableMSG GetFirstWaiting(string gates);
        bool DeleteWaitingCar(int id, int action, string plate);
        bool StillExistWaitingCar(int id);
        /// <summary>
        /// Waiting orders are keyed by the gateID string: they are written with ticks and an
        /// emergency int, and removed by the same gateID.
        /// </summary>
        void WriteWaitingOrder(long ticks, string gateID, int emergency);
        bool DeleteWaitingOrder(string gateID);
        WaitingOrdersMsg GetWaitingOrders();
        int CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip);
        ServersInfo GetServersInfo();
        void SaveImage(ImageInfoMsg msg);
        ImageInfoMsg GetImage(ImageInfoMsg msg);
        ImagesInfoMsg GetImages(ImageInfoMsg msg);
        UserPermissions CheckUser(string userName, string hashPass);
        bool UpdateRecord(UpdateRecordStruct uStruct);
        /// <summary>
        /// CreateUser takes eleven positional arguments, including a run of bools, so their order
        /// must match the implementation exactly, and it returns an int.
        /// </summary>
        int CreateUser(string userName, int role, string hashPass, bool edit, bool popup, bool gates, bool delete, bool companies, string gateList, bool popuphold, string company);
        int DeleteUser(string userName, int id);
        void ChangeUserPass(string userName, string hashPass);
        void WriteLog(string message, string id, long ticks, int msgType, string dateTime);
        bool DelFromCWOandInsertToCarResults(int id_new, int id_old, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId);
        void InsertToCWOorCR(int id, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename);
        /// <summary>
        /// The reason a car was refused arrives as ESPZNotAllowed, whose value 0 is eAllowed.
        /// </summary>
        void InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed);
        bool InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename);
        void CustomExecuteNonQuery(string sql);
        bool SaveCompanies(GetTableMSG gtm);
        void MoveToMirror(int days, int mirrorDays);
        void DeleteImages(int days, string dir);
        void UpdateVersionOfSPZserver(string hwToken, string version);
        string GetVersionOfSPZserver(string hwToken);
        string GetVersionOfMainServer();
        string GetLatestVersion();
        /// <summary>
        /// Update files cross the interface as strings: PastePartOfUpdateFile sends one part with
        /// its size and name, and DownloadPartOfSpzserverUpdate returns one part for the int it is
        /// given.
        /// </summary>
        bool PastePartOfUpdateFile(string file, int size, string fName);
        bool CheckSumAndInstall(long kb, int id);
        int GetCountofSizeSPZupdateFile();
        string DownloadPartOfSpzserverUpdate(int count);
        void DelFromSettingsFromSettings(string mac, int type);
        void SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast);
        long GetCountofSelect(string str);
        string GetHWTokenORFail(string ip);
        void ResponseFromTcpAcquired(string responseString);
        void RestartSPZserver();
    }
}
