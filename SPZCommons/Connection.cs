/*
 * Handles all database, image-file and update-file work for a gate server that records vehicle
 * plate reads. Every public method opens its own MySQL connection from credentials loaded from
 * Settings, runs its statements, closes it, and reports failure by logging and returning null, -1,
 * false or an empty message. WriteInput and WriteOutput write entry and exit events into
 * carresults, and InsertToOtherTables then routes the new row's ID into list tables such as
 * carstoday, carswithoutoutput and waitingcars. Per-server settings live in settings<N> tables
 * prepared by CheckSettingsTable, images go to day folders under m_imageDirectory, and update
 * files move in base64 chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.CSharp;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using SPZCommons;
using SPZCommons.Vypocty;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Reflection;

namespace SPZCommons
{
/// <summary>
/// Each instance keeps its own credentials, connection string, image settings and logger. LineItOt
/// and m_ResponseFromTcpAcquired are static, so every instance in the process reads and writes the
/// same values.
/// </summary>
public class Connection : IRPCService
{
    /// <summary>
    /// The numeric values are what ProtoBuf puts on the wire and what the type column of the
    /// settings tables stores, so renumbering breaks stored rows and peers. GetRealTimeTicks uses
    /// them as indexes into a 16-slot list, which is why eEND is 16 and eServerInfo at 15 is the
    /// last usable slot; 11 to 14 have no member.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public enum ESPZSettingsTypes
    {
        [ProtoBuf.ProtoEnum]
        eNoSettings = 0,
        [ProtoBuf.ProtoEnum]
        eInputSettings = 1,
        [ProtoBuf.ProtoEnum]
        eAppSettings = 2,
        [ProtoBuf.ProtoEnum]
        eWhitelist = 3,
        [ProtoBuf.ProtoEnum]
        eBlacklist = 4,
        [ProtoBuf.ProtoEnum]
        eCompany = 5,
        [ProtoBuf.ProtoEnum]
        eUserSettings = 6,
        [ProtoBuf.ProtoEnum]
        eLicense = 7,
        [ProtoBuf.ProtoEnum]
        eGlobalSettings = 8,
        [ProtoBuf.ProtoEnum]
        eUpdateSettings = 9,
        [ProtoBuf.ProtoEnum]
        eCustomParamSettings = 10,
        [ProtoBuf.ProtoEnum]
        eServerInfo = 15,
        [ProtoBuf.ProtoEnum]
        eEND = 16

    }
    public MainLogger logMain;
    /// <summary>
    /// Set only by the first constructor; the copy constructor leaves it at its default of false.
    /// </summary>
    readonly bool m_bclient=false;
    readonly bool m_bInit;
    /// <summary>
    /// Rebuilt by CreateConString whenever a credential changes. NewConnection reads it on every
    /// call, so a change applies to the next connection and not to ones already open.
    /// </summary>
    private string m_conString;
    private string m_Database = "";
    /// <summary>
    /// DateTime format for the per-day image folder names. DeleteImages parses folder names back
    /// with the same format, so folders named under another format fail to parse and are never
    /// removed by it.
    /// </summary>
    private string m_fileFormat = "yyyy_MM_dd";
    /// <summary>
    /// Format for the optional file-name suffix built in CreateImagePath; an empty value makes that
    /// method return an empty suffix.
    /// </summary>
    private string m_pictureFormat = "";
    /// <summary>
    /// When true, SaveImage draws the day, time and suffix text onto the image before saving.
    /// </summary>
    private bool m_writeIntoPicture = false;
    /// <summary>
    /// Root of the image store, kept ending in a backslash so CreateImageDirectory can append the
    /// day name directly. While it is empty, no image folder is created and image paths come back
    /// empty.
    /// </summary>
    private string m_imageDirectory = "";
    /// <summary>
    /// Holds the decrypted password that goes into the connection string.
    /// </summary>
    private string m_Password = "";
    private string m_Server = "";
    private string m_UserName = "";
    /// <summary>
    /// Column list for an entry row in carresults. It has the same number and order of columns as
    /// SCARSOUT, so InsertToCarresults can use one VALUES template for both; only the column names
    /// decide whether time, gate, confidence and image name land in the input or the output
    /// columns.
    /// </summary>
    private const string SCARSIN = @"plate,dateInput ,ticksInput ,inputGate ,confidenceIn ,inList, dayCount, name,company,note,i1,country ";
    /// <summary>
    /// Output counterpart of SCARSIN; keep both lists position-aligned, because the shared VALUES
    /// template in InsertToCarresults fills them by position.
    /// </summary>
    private const string SCARSOUT = @"plate,dateOutput,ticksOutput,outputGate,confidenceOut,inList,dayCount, name,company,note,i2,country ";
    /// <summary>
    /// Column order for WriteWaitingCar, whose VALUES clause lists ticks, plate, name, company,
    /// note, gate type and gate id in exactly this order.
    /// </summary>
    private const string SWAITINGCARSIN = @"ticks,plate,name,company,note,gateType,gateId";
    static int m_dtbVersion = 1;
    static int m_dtbMinimumVersion = 1;
    /// <summary>
    /// Ends in a backslash so WriteToResultFile can build a file path by appending the gate and
    /// ".dat".
    /// </summary>
    private static readonly string RESULTSDIR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "results\\");

    /// <summary>
    /// Holds -1 when no update is pending. PastePartOfUpdateFile sets it to 1 when a chunk arrives
    /// for a file whose name contains spzserver, and CheckSumAndInstall resets it to -1 after
    /// installing that file.
    /// </summary>
    private int m_spzserverUpdateState = -1;
    /// <summary>
    /// Marker that callers store just before calling InsertToOtherTables, which copies it into its
    /// log message so a logged failure can be traced to the call site. Because it is static,
    /// concurrent callers can overwrite each other's value.
    /// </summary>
    public static int LineItOt = 0;
    /// <summary>
    /// Leaves the connection string empty, so nothing reaches the database until ActualizeSettings
    /// or the Change methods build one. The logger is created here but not initialised with Init,
    /// unlike in InitMainServer.
    /// </summary>
    public Connection(bool client = false)
    {
        this.m_bInit = false;
        this.m_conString = "";

        this.m_bclient = client;
        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs\\");
        this.logMain = new MainLogger(logPath);
    }
    /// <summary>
    /// Copies only the init flag and the connection string. Credentials, image root and formats
    /// start from their defaults, so image methods on the copy return empty paths until
    /// SetImageDirectory is called.
    /// </summary>
    public Connection(Connection other)
    {
        this.m_bInit = other.m_bInit;
        this.m_conString = other.m_conString;
        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs\\");
        this.logMain = new MainLogger(logPath);
    }
    /// <summary>
    /// Points the image root at the pics folder under the application directory, replaces the
    /// logger with one initialised for this instance, then loads credentials. ActualizeSettings
    /// catches its own errors, so true does not mean the settings loaded; only an exception raised
    /// outside it yields false.
    /// </summary>
    public bool InitMainServer(string Clientname = "neznamy")
    {
        try
        {
            this.m_imageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pics\\");
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs\\");
            this.logMain = new MainLogger(logPath);
            this.logMain.Init("main", this);
            this.logMain.FileLog("INIT " + this.m_Server + this.m_Database + this.m_UserName);
            this.logMain.FileLog("Client name  -  " + Clientname);
            this.ActualizeSettings();
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Loads credentials and reports whether a test connection opens; any exception during loading
    /// or testing gives false.
    /// </summary>
    public bool Init()
    {
        bool ret = true;
        try
        {
            this.ActualizeSettings();
            ret = SPZTSSTESTCONNECTION();
        }
        catch (MySqlException)
        {
            ret = false;
        }
        catch (Exception)
        {
            ret = false;
        }
        return ret;
    }




    /// <summary>
    /// Changes the image root; an empty value or the current value is ignored. With bDelete set,
    /// the fixed link path in the command is removed and recreated as a directory symbolic link to
    /// dir, so that path then points at the new root.
    /// </summary>
    public void SetImageDirectory(string dir, bool bDelete = false)
    {
        try
        {

            if (dir != "" && m_imageDirectory != dir)
            {
                if (bDelete)
                {
                    logMain.Log("set image directory2");
                    try
                    {
                        // The old link or folder must go first, because mklink refuses to create a
                        // link where something already exists. A failure here is only logged, and
                        // the link is still attempted.
                        Directory.Delete("C:\\xampp\\htdocs\\ecv\\pic", true);
                    }
                    catch (Exception e)
                    {
                        logMain.Log(e, "set image directory3");
                    }
                    // Runs mklink through a hidden cmd.exe and waits for it to finish. The exit
                    // code is not checked, so a failed link still leaves m_imageDirectory changed
                    // below.
                    using (Process proc = new Process())
                    {
                        logMain.Log("set image directory4");
                        ProcessStartInfo info = proc.StartInfo;
                        info.FileName = "cmd.exe";
                        info.WindowStyle = ProcessWindowStyle.Hidden;
                        info.Arguments = string.Format("/c mklink /D C:\\xampp\\htdocs\\ecv\\pic \"{0}\"", dir);
                        proc.Start();
                        proc.WaitForExit();
                    }
                }
                m_imageDirectory = dir;
                // Normalises to a trailing backslash, because CreateImageDirectory joins root and
                // day name by plain concatenation.
                if (!m_imageDirectory.EndsWith(@"\")) m_imageDirectory += @"\";
            }
        }
        catch (Exception e)
        {
            logMain.Log(e, "set image directory6");
        }
    }
    /// <summary>
    /// An empty format is ignored, so folder naming keeps its previous format, initially
    /// yyyy_MM_dd.
    /// </summary>
    public void SetFileFormat(string format)
    {
        try
        {
            if (format != "" && m_fileFormat != format)
            {
                m_fileFormat = format;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
        }
    }

    /// <summary>
    /// Unlike SetFileFormat, this accepts an empty value, which turns the file-name suffix off.
    /// </summary>
    public void SetPictureFormat(string format)
    {
        try
        {
            if (m_pictureFormat != format)
            {
                m_pictureFormat = format;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
        }
    }

    public void SetWriteIntoPicture(bool bWrite)
    {
        try
        {
            if (m_writeIntoPicture != bWrite)
            {
                m_writeIntoPicture = bWrite;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
        }
    }

    /// <summary>
    /// Reads user, database, server and the encrypted password from Settings, decrypts the password
    /// and rebuilds the connection string. On an exception the remaining fields keep their old
    /// values and no new string is built.
    /// </summary>
    public void ActualizeSettings()
    {
        try
        {
            Settings.GetValue("user", ref m_UserName, "", 2);
            Settings.GetValue("database", ref m_Database, "", 2);
            logMain.Log("AS m_database=" + m_Database);
            Settings.GetValue("server", ref m_Server, "",2);
            string pass = "";
            Settings.GetValue("password", ref pass, "", 2);
            // The stored value is encrypted; only the decrypted result is kept in m_Password.
            Crypto.DecryptString(pass, ref m_Password);
            CreateConString();
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Each Change method updates one credential and rebuilds the whole connection string at once,
    /// so the other three keep their current values.
    /// </summary>
    public void ChangeUser(string sUser)
    {
        m_UserName = sUser;
        CreateConString();
    }

    public void ChangePassword(string sPass)
    {
        m_Password = sPass;
        CreateConString();
    }

    public void ChangeDatabase(string sDatabase)
    {
        m_Database = sDatabase;
        CreateConString();
    }

    public void ChangeServer(string sServer)
    {
        m_Server = sServer;
        CreateConString();
    }

    /// <summary>
    /// The placeholders are not in column order: {3} is the database and {1} the user. With server
    /// srv, user u, password p and database db, the result is "Server=srv;Port=3306; Database=db;
    /// Uid=u; Pwd=p;". The port is always 3306.
    /// </summary>
    public void CreateConString()
    {
        this.m_conString = String.Format("Server={0};Port=3306; Database={3}; Uid={1}; Pwd={2};", m_Server, m_UserName, m_Password, m_Database);
    }
    /// <summary>
    /// Opens a fresh connection from m_conString and hands ownership to the caller, who must close
    /// it. Returns null after logging when opening fails, and every caller checks for null before
    /// use.
    /// </summary>
    private MySql.Data.MySqlClient.MySqlConnection NewConnection()
    {
        try
        {
            MySqlConnection conn = new MySqlConnection(m_conString);
            conn.Open();
            return conn;
        }
        catch (MySqlException err)
        {

            // Error numbers 0 and 1045 get an extra plain-language log line before the full
            // exception is logged.
            switch (err.Number)
            {
                case 0:
                    logMain.Log("Cannot connect to server.  Contact administrator");
                    break;
                case 1045:
                    logMain.Log("Invalid username/password, please try again");
                    break;
            }
            logMain.Log("GS7 >-" + err);
            return null;
        }

    }

    private static int ExecutePlateGateNonQuery(string sql, MySqlConnection con, string plate, string gate)
    {
        MySqlCommand cmd = new MySqlCommand(sql, con);
        cmd.Parameters.AddWithValue("@plate", plate ?? "");
        cmd.Parameters.AddWithValue("@gate", gate ?? "");
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shorthand for a query without parameters.
    /// </summary>
    private DataTable GetTable(string sCommand)
    {
        return GetTable(sCommand, new MySqlParameter[0]);
    }

    /// <summary>
    /// Opens its own connection, fills a DataTable and closes it, so callers that already hold a
    /// connection use a second one. Returns null when no connection opens or the query fails, and
    /// never throws.
    /// </summary>
    private DataTable GetTable(string sCommand, params MySqlParameter[] parameters)
    {
        MySqlConnection conn = null;
        try
        {
            conn = NewConnection();
            if (conn == null) return null;
            MySqlCommand cmd = new MySqlCommand(sCommand, conn);
            cmd.Parameters.AddRange(parameters);
            DataTable retTable = new DataTable();
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(retTable);
            dataAdapter.Dispose();
            conn.Close();
            return retTable;
        }
        catch (Exception e)
        {
            if (conn != null) conn.Close();
            logMain.Log(e, "");
            return null;
        }
    }

    /// <summary>
    /// Runs the given SQL unchanged on a new connection; errors are logged and not reported to the
    /// caller.
    /// </summary>
    public void WriteTestSql(string sql)
    {
        MySqlConnection conn = null;
        try
        {
            if ((conn = NewConnection()) == null) return;
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.ExecuteNonQuery();
            conn.Close();
        }
        catch (Exception ex)
        {
            if (conn != null) conn.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Records an entry event. The plate goes to the gate's result file first. Unless only the
    /// second camera fired, a carresults row is inserted and its ID is filed into carstoday, into
    /// carsemergency for emergencies, and into carswithoutoutput when allowed or waitingcars when
    /// not. A second plate or second camera then updates the latest entry at this gate, and
    /// waitingcarsall finally records the gate's latest plate. Failures are logged, not thrown.
    /// </summary>
    public void WriteInput(long linputTime, PlateInfo plate, string inputName, int inList, string name, string company, string note, string gate, bool allow, int emergency)
    {
        try
        {
            this.WriteToResultFile(plate, inputName);
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log(Environment.NewLine + Environment.NewLine + "...........start................WriteInput plate=" + plate.m_plate + Environment.NewLine + "allow=" + allow.ToString());
            }
            // In the second-camera-only case no new row is created; the second plate and image are
            // attached to the gate's last entry further down.
            if (emergency != (int)ESPZcamAemerg.eSecCam)
            {
                DateTime InputTime = new DateTime(linputTime);
                string sqlDate = ServerCommon.ToSQLDate(InputTime);
                // Passing -1 makes InsertToCarresults store a day count of 0, because it writes
                // dayCount + 1.
                int dayCount = -1;
                int newIdofInput = InsertToCarresults(WriteAction.eWriteInput, plate, inList, name, company, note, gate, sqlDate, InputTime, dayCount);
                // This marker is echoed into InsertToOtherTables' log text and is not used for
                // logic.
                Connection.LineItOt = 681;
                InsertToOtherTables(newIdofInput, "carstoday", plate.m_plate, (int)ESPZInputType.eInput);
                Connection.LineItOt = 681;

                if (emergency == (int)ESPZcamAemerg.eEmerg)
                {
                    InsertToOtherTables(newIdofInput, "carsemergency", plate.m_plate, (int)ESPZInputType.eInput);
                }

                Connection.LineItOt = 5000;
                // Allowed cars become open entries awaiting an exit; denied cars go to waitingcars
                // together with the reason code from m_TypZakazu.
                InsertToOtherTables(newIdofInput, allow ? "carswithoutoutput" : "waitingcars", plate.m_plate, (int)ESPZInputType.eInput, plate.m_TypZakazu);
            }


            // Runs for a pure second-camera event and for any event that carried a second plate,
            // even when the block above already ran.
            if (emergency == (int)ESPZcamAemerg.eSecCam || emergency == (int)ESPZcamAemerg.eBothCam || !String.IsNullOrEmpty(plate.m_secondPlate))
            {

                int lastId = -2;
                MySqlConnection conlast = null;
                if ((conlast = NewConnection()) == null) return;
                // Picks the most recent entry at this gate by ticksInput, which in the normal case
                // is the row just inserted above. A result of -2 means no entry exists, and
                // nothing is attached.
                string lastcmd = "SELECT ID FROM carstoday JOIN carresults USING(ID) WHERE inputgate = @gate ORDER by ticksInput DESC LIMIT 1";
                MySqlCommand cmdlast = new MySqlCommand(lastcmd, conlast);
                cmdlast.Parameters.AddWithValue("@gate", gate ?? "");
                object retlast = cmdlast.ExecuteScalar();
                lastId = retlast == null ? -2 : Convert.ToInt32(retlast);

                if (lastId >= 0)
                {
                    conlast.Close();
                    if ((conlast = NewConnection()) == null) return;
                    // The second plate is written to plate2In of that row. The row's own
                    // ticksInput is read back next, so the second image is filed under the same
                    // time as the first.
                    lastcmd = string.Format("UPDATE carresults SET plate2In = {0} WHERE id = {1}", plate.m_secondPlate.ToSQLString(), lastId);
                    cmdlast = new MySqlCommand(lastcmd, conlast);
                    cmdlast.ExecuteNonQuery();

                    lastcmd = string.Format("SELECT ticksInput FROM carstoday JOIN carresults USING(ID) WHERE id={0} ", lastId);
                    cmdlast = new MySqlCommand(lastcmd, conlast);
                    object objticksLast = cmdlast.ExecuteScalar();
                    ImageInfoMsg msginfoLast = new ImageInfoMsg();
                    msginfoLast.imgArray = plate.m_byteSecImg;
                    // Setting bSecond makes SaveImage use the _s suffix, so the second image sits
                    // beside the first in the same day folder.
                    msginfoLast.bSecond = true;
                    msginfoLast.ticks = long.Parse(objticksLast.ToString());
                    msginfoLast.id = gate;
                    SaveImage(msginfoLast);
                }
                conlast.Close();

            }



            // waitingcarsall has gate as its primary key, so this keeps exactly one row per gate,
            // overwritten on each event with the latest ticks, plate and list flag.
            string sql = "INSERT INTO waitingcarsall VALUES ({0},{1},{2},{3}) ON DUPLICATE KEY UPDATE ticks={1}, ecv={2}, inlist={3};";
            string sqlformated = String.Format(sql, gate.ToSQLString(),
                                                     linputTime.ToSQLString(),
                                                     plate.m_plate.ToSQLString(),
                                                     inList.ToSQLString());
            MySqlConnection conWaiting = NewConnection();
            if (conWaiting != null)
            {
                MySqlCommand cmd = new MySqlCommand(sqlformated, conWaiting);
                cmd.ExecuteNonQuery();
            }
            if (conWaiting == null) { }
            else conWaiting.Close();

        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Keeps a file named after the gate in the results folder that holds only the most recent
    /// plate. The plate is written as ASCII, so characters outside ASCII become question marks.
    /// </summary>
    private void WriteToResultFile(PlateInfo plate, string gate = "")
    {

        try
        {
            try
            {
                System.IO.Directory.CreateDirectory(RESULTSDIR);
                // The file must be created first because FileMode.Truncate below throws when the
                // file does not exist. An empty gate name gives a file called .dat.
                File.Create(RESULTSDIR + gate + ".dat").Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
            }

            using (FileStream Stream = new FileStream(RESULTSDIR + gate + ".dat", FileMode.Truncate))
            {
                Stream.Write(System.Text.Encoding.ASCII.GetBytes(plate.m_plate), 0, System.Text.Encoding.ASCII.GetBytes(plate.m_plate).Length);

            };
        }
        catch (Exception ex)
        {
            Logger.Log(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

    }

    /// <summary>
    /// Inserts one carresults row for an entry or an exit and returns its new ID, or -1 when no
    /// connection opens or any statement fails. Some values are parameters and the rest are
    /// formatted straight into the SQL. An optional extra column value from m_colAndMess is written
    /// into the new row afterwards.
    /// </summary>
    private int InsertToCarresults(WriteAction action, PlateInfo plate, int inList, string name, string company, string note, string gate, string sqlDate, DateTime inputTime, int dayCount)
    {

        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return -1;
            string sqlq = "";
            string customp = "";
            string colAndMess = "";
            // m_colAndMess carries a column name and a value separated by '%', with the name
            // optionally wrapped in angle brackets. For "<speed>%50" the column is speed and the
            // value is 50. Without a '%', nothing extra is written.
            if (!String.IsNullOrEmpty(plate.m_colAndMess))
            {
                string[] colMessArr = plate.m_colAndMess.Split(new char[] { '%' });
                if (colMessArr.Length > 1)
                {
                    colAndMess = colMessArr[0].Replace("<", "").Replace(">", "");
                    customp = colMessArr[1];
                }
            }
            ImageInfoMsg msginfo = new ImageInfoMsg() { ticks = inputTime.Ticks, plate = plate.m_plate, id = gate };
            // Gives the image file name for the first image at this time and gate. ImagePath also
            // creates the day folder as a side effect, and returns "__" when no folder is
            // available.
            string i1 = ImagePath(msginfo);
            logMain.Log("PATH* "+i1);
            // Only the column list differs between entry and exit; the VALUES part appended below
            // is shared.
            if (action == WriteAction.eWriteInput)
            {
                sqlq = string.Format("INSERT INTO {1}({0})", SCARSIN, "carresults");
            }
            else if (action == WriteAction.eWriteOutput)
            {
                sqlq = string.Format("INSERT INTO {1}({0})", SCARSOUT, "carresults");
            }
            // Only the numbered placeholders {2}, {4}, {5}, {6}, {10} and {11} are formatted in:
            // ticks, confidence, list flag, day count + 1, image name and country. Plate, date,
            // gate and the driver fields travel as parameters.
            sqlq += string.Format("VALUES(@plate,@sqlDate,{2},@gate,{4},{5},{6},@name,@company,@note,{10},{11});", plate.m_plate, sqlDate, inputTime.Ticks, gate, plate.m_confidence, inList, dayCount + 1, name, company, note, i1.ToSQLString() ?? "", plate.m_country_str.ToSQLString());

            MySqlCommand cmdq = new MySqlCommand(sqlq, con);
            cmdq.Parameters.AddWithValue("@plate", plate.m_plate ?? "");
            cmdq.Parameters.AddWithValue("@sqlDate", sqlDate ?? "");
            cmdq.Parameters.AddWithValue("@gate", gate ?? "");
            cmdq.Parameters.AddWithValue("@name", name ?? "");
            cmdq.Parameters.AddWithValue("@company", company ?? "");
            cmdq.Parameters.AddWithValue("@note", note ?? "");
            cmdq.ExecuteNonQuery();
            // LastInsertedId is the generated ID of this insert on this connection, read before
            // the extra UPDATE reuses the connection.
            long newId = cmdq.LastInsertedId;


            if (colAndMess != "" )
            {
                // Backticks in the column name are doubled so the name stays a single quoted
                // identifier.
                sqlq = string.Format(" UPDATE carresults SET `{0}`={1} WHERE id={2}; ", colAndMess.Replace("`", "``"), customp.ToSQLString(), newId.ToSQLString());
                cmdq = new MySqlCommand(sqlq, con);
                cmdq.ExecuteNonQuery();
            }

            con.Close();
            // The long ID is narrowed to int for the list tables that callers fill with it.
            return (int)newId;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return -1;
        }
    }

    /// <summary>
    /// Deletes one ID from the named list table; both the table name and the ID are formatted
    /// directly into the statement.
    /// </summary>
    public void DelCarFromCustomTable(int id_rec, string tablename)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            string sql = string.Format("DELETE FROM  {0} WHERE id = {1}", tablename, id_rec);
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Settles pending denied events after a car leaves through gate. Waiting rows for this gate's
    /// exits, this plate's exits and this plate's entries are each copied into the matching denied
    /// table and then removed from waitingcars. Each pass is one command holding an INSERT and a
    /// DELETE that select the same IDs.
    /// </summary>
    public void DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate)
    {
        MySqlConnection con = null;
        string sql=null;
        try
        {
            if ((con = NewConnection()) == null) return;
            // Pass one moves every waiting exit recorded at this gate, whatever its plate, to
            // carsdeniedoutput. The subqueries are wrapped in a derived table because MySQL
            // rejects a DELETE whose subquery reads the table being deleted from.
            sql = string.Format(@"INSERT INTO carsdeniedoutput (id) ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE outputgate = @gate) AS TABLEPOM);" 
                + "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE outputgate = @gate ) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);

            // Pass two moves this plate's waiting exits at any gate to carsdeniedoutput.
            sql = string.Format(@"INSERT INTO carsdeniedoutput (id) ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE outputgate <> ('') AND plate = @plate) AS TABLEPOM);"
                + "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID)  WHERE outputgate <> ('') AND plate = @plate ) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);

            // Pass three moves this plate's waiting entries at any gate to carsdeniedinput.
            sql = string.Format(@"INSERT INTO carsdeniedinput (id) ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE inputgate <> ('') AND plate = @plate) AS TABLEPOM);"
                + "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID)  WHERE inputgate <> ('') AND plate = @plate ) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);
            con.Close();
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            con.Close();
        }
    }

    /// <summary>
    /// Mirrors the exit version for an entry at gate. Waiting entries at this gate and this plate's
    /// waiting entries go to carsdeniedinput, and this plate's waiting exits go to
    /// carsdeniedoutput; each row is removed from waitingcars after being copied.
    /// </summary>
    public void DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate)
    {
        MySqlConnection con = null;
        string sql = "";

        try {

            if ((con = NewConnection()) == null) return;

            sql = string.Format(@"INSERT INTO carsdeniedinput (id) (SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE inputgate = @gate ) AS TABLEPOM);" +
                    "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE inputgate = @gate) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);
            sql = string.Format(@"INSERT INTO carsdeniedinput (id) (SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE inputgate <> ('') AND plate = @plate) AS TABLEPOM);" +
               "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE  inputgate <> ('')  AND plate = @plate) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);

            sql = string.Format(@"INSERT INTO carsdeniedoutput (id) (SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE outputgate <> ('') AND plate = @plate) AS TABLEPOM);" +
               "DELETE FROM  {1} WHERE id IN ( SELECT ID FROM (SELECT ID FROM {1} JOIN carresults USING(ID) WHERE  outputgate <> ('')  AND plate = @plate) AS TABLEPOM)", gate, "waitingcars", plate);
            ExecutePlateGateNonQuery(sql, con, plate, gate);
            con.Close();
            }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            con.Close();
        }
    }

    /// <summary>
    /// Records an exit event. If the plate has an open entry in carswithoutoutput and the exit is
    /// allowed, that same carresults row is completed with the exit data; otherwise a new exit-only
    /// row is inserted. Denied exits end up in waitingcars. Second-plate handling and the
    /// waitingcarsall update follow as in WriteInput.
    /// </summary>
    public void WriteOutput(PlateInfo plate, long outputTime, string outputGate, int parkPrice, bool allow, int inList, string name, string company, string note, int emergency)
    {
        MySqlConnection con = null;
        try
        {

            this.WriteToResultFile(plate, outputGate);


            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log("WriteOutput plate=" + plate.m_plate + Environment.NewLine + "allow=" + allow.ToString()
                    + Environment.NewLine + "..........start.................");
            }
            if (emergency != (int)ESPZcamAemerg.eSecCam)
            {
                DateTime OutputTime = new DateTime(outputTime);
                string sqlDate = ServerCommon.ToSQLDate(OutputTime);
                int dayCount = -1;

                int Id_Old = -2;

                if ((con = NewConnection()) == null) return;
                // ExecuteScalar returns only the first matching ID; -2 marks that the plate has no
                // open entry.
                string sql = string.Format("SELECT ID FROM {0} JOIN carresults USING(ID) WHERE plate = @plate", "carswithoutoutput");
                MySqlCommand cmd = new MySqlCommand(sql, con);
                cmd.Parameters.AddWithValue("@plate", plate.m_plate ?? "");
                object ret = cmd.ExecuteScalar();
                Id_Old = ret == null ? -2 : Convert.ToInt32(ret);
                // An emergency event carrying ServerCommon.EmergPlate is forced to -3, so it never
                // completes an open entry under that plate and always creates a new row.
                if (emergency == (int)ESPZcamAemerg.eEmerg && plate.m_plate==ServerCommon.EmergPlate ) 
                {
                    Id_Old = -3;
                }
                con.Close();

                if (allow)
                {

                    #region  allow true

                    // Merge path: the entry row gets the exit time, date, gate and image name, so
                    // one carresults row then covers the whole visit.
                    if (Id_Old >= 0)
                    {
                        if ((con = NewConnection()) == null) return;
                        ImageInfoMsg msginfo = new ImageInfoMsg() { ticks = OutputTime.Ticks, plate = plate.m_plate, id = outputGate };
                        string i2 = ImagePath(msginfo);
                        logMain.Log("PATH* " + i2);
                        sql = string.Format("UPDATE {0} SET ticksOutput = {1}, dateOutput = @sqlDate, outputGate = @gate, i2= {5} WHERE id = {4}",
                            "carresults", OutputTime.Ticks, sqlDate, outputGate, Id_Old, i2.ToSQLString()?? "");

                        cmd = new MySqlCommand(sql, con);
                        cmd.Parameters.AddWithValue("@sqlDate", sqlDate ?? "");
                        cmd.Parameters.AddWithValue("@gate", outputGate ?? "");
                        cmd.ExecuteNonQuery();
                        // After the merge, the row leaves carswithoutoutput, other waiting events
                        // at this gate and for this plate are settled as denied, and the row
                        // itself is taken out of waitingcars.
                        DelCarFromCustomTable(Id_Old, "carswithoutoutput");
                        DelFromWCAndInsertToCDIorCDOafterOutput(plate.m_plate, outputGate);
                        DelCarFromCustomTable(Id_Old, "waitingcars");
                        Connection.LineItOt = 935;
                        // Filing the row into carstoday again does not create a duplicate, because
                        // InsertToOtherTables uses INSERT IGNORE and skips an ID that is already
                        // there.
                        InsertToOtherTables(Id_Old, "carstoday", plate.m_plate, (int)ESPZInputType.eOutput);

                        if (emergency == (int)ESPZcamAemerg.eEmerg)
                        {
                            Connection.LineItOt = 958;
                            InsertToOtherTables(Id_Old, "carsemergency", plate.m_plate, (int)ESPZInputType.eOutput);

                        }

                        con.Close();
                    }
                    else
                    {
                        // Allowed exit without an open entry: a new exit-only row is created and
                        // also filed in carswithoutmergeinput.
                        int newIdofOutput = InsertToCarresults(WriteAction.eWriteOutput, plate, inList, name, company, note, outputGate, sqlDate, OutputTime, dayCount);
                        Connection.LineItOt = 945;
                        InsertToOtherTables(newIdofOutput, "carstoday", plate.m_plate, (int)ESPZInputType.eOutput);
                        InsertToOtherTables(newIdofOutput, "carswithoutmergeinput", plate.m_plate, (int)ESPZInputType.eOutput);
                        if (emergency == (int)ESPZcamAemerg.eEmerg)
                        {
                            Connection.LineItOt = 1027;
                            InsertToOtherTables(newIdofOutput, "carsemergency", plate.m_plate, (int)ESPZInputType.eOutput);

                        }

                    }
                    #endregion
                }
                else
                {
                    // Denied exit: a new exit-only row is created and parked in waitingcars with
                    // the reason code.
                    int newIdofOutput = InsertToCarresults(WriteAction.eWriteOutput, plate, inList, name, company, note, outputGate, sqlDate, OutputTime, dayCount);
                    Connection.LineItOt = 954;
                    InsertToOtherTables(newIdofOutput, "carstoday", plate.m_plate, (int)ESPZInputType.eOutput);

                    if (newIdofOutput >= 0)
                    {
                        InsertToOtherTables(newIdofOutput, "waitingcars", plate.m_plate, (int)ESPZInputType.eOutput, plate.m_TypZakazu);
                    }
                    else
                    {
                        // When the insert returned -1, it is tried once more on a fresh
                        // connection. That second row gets its exit fields set again and is filed
                        // in carsdeniedoutput and waitingcars. A second failure passes -1 on to
                        // these calls.
                        logMain.Log("NIECO ZLE_>skontroluj");

                        if ((con = NewConnection()) == null) return;
                        int newIdofOutputAux = InsertToCarresults(WriteAction.eWriteOutput, plate, inList, name, company, note, outputGate, sqlDate, OutputTime, dayCount);
                        Connection.LineItOt = 969;
                        InsertToOtherTables(newIdofOutputAux, "carstoday", plate.m_plate, (int)ESPZInputType.eOutput);
                        sql = string.Format("UPDATE {0} SET ticksOutput = {1}, dateOutput = @sqlDate, outputGate = @gate WHERE id = {4}",
                                      "carresults", OutputTime.Ticks, sqlDate, outputGate, newIdofOutputAux);
                        cmd = new MySqlCommand(sql, con);
                        cmd.Parameters.AddWithValue("@sqlDate", sqlDate ?? "");
                        cmd.Parameters.AddWithValue("@gate", outputGate ?? "");
                        cmd.ExecuteNonQuery();
                        con.Close();
                        string tablename = "carsdeniedoutput";

                        InsertToOtherTables(newIdofOutputAux, tablename, plate.m_plate, (int)ESPZInputType.eOutput);

                        InsertToOtherTables(newIdofOutputAux, "waitingcars", plate.m_plate, (int)ESPZInputType.eOutput, plate.m_TypZakazu);

                    }
                }
                if (con == null) { }
                else con.Close();
            }

            // Attaches a second plate in the same way as WriteInput, but to the latest exit at
            // this gate by ticksOutput, writing plate2Out.
            if (emergency == (int)ESPZcamAemerg.eSecCam || emergency == (int)ESPZcamAemerg.eBothCam || !String.IsNullOrEmpty(plate.m_secondPlate))
            {

                int lastId=-2;
                if ((con = NewConnection()) == null) return;
                string lastcmd = string.Format("SELECT ID FROM {0} JOIN carresults USING(ID) WHERE outputgate = @gate ORDER by ticksOutput DESC LIMIT 1", "carstoday");
                MySqlCommand cmdlast = new MySqlCommand(lastcmd, con);
                cmdlast.Parameters.AddWithValue("@gate", outputGate ?? "");
                object retlast = cmdlast.ExecuteScalar();
                lastId = retlast == null ? -2 : Convert.ToInt32(retlast);
               
                // The emergency-plate case again skips the attachment by forcing -3.
                if(emergency == (int)ESPZcamAemerg.eEmerg && plate.m_plate==ServerCommon.EmergPlate )  
                {
                    lastId = -3;
                }
                if (lastId >= 0)
                {
                    con.Close();
                    if ((con = NewConnection()) == null) return;
                    lastcmd = string.Format("UPDATE {0} SET plate2Out = {1} WHERE id = {2}", "carresults", plate.m_secondPlate.ToSQLString(), lastId);
                    cmdlast = new MySqlCommand(lastcmd, con);
                    cmdlast.ExecuteNonQuery();

                    lastcmd = string.Format("SELECT ticksOutput FROM {0} JOIN carresults USING(ID) WHERE id={1} ", "carstoday", lastId);
                    cmdlast = new MySqlCommand(lastcmd, con);
                    object objticksLast = cmdlast.ExecuteScalar();
                    ImageInfoMsg msginfoLast = new ImageInfoMsg();
                    msginfoLast.imgArray = plate.m_byteSecImg;
                    msginfoLast.bSecond = true;
                    msginfoLast.ticks = long.Parse(objticksLast.ToString());
                    msginfoLast.id = outputGate;
                    SaveImage(msginfoLast);
                }
                con.Close();
               
            }

            // Keeps waitingcarsall at one row per gate, here stamped with the exit time.
            string sqlWaiting = "INSERT INTO waitingcarsall VALUES ({0},{1},{2},{3}) ON DUPLICATE KEY UPDATE ticks={1}, ecv={2}, inlist={3};";
            string sqlformated = String.Format(sqlWaiting, outputGate.ToSQLString(),
                                                     outputTime.ToSQLString(),
                                                     plate.m_plate.ToSQLString(),
                                                     inList.ToSQLString());
            MySqlConnection conWaiting = NewConnection();
            if (conWaiting != null)
            {
                MySqlCommand cmd = new MySqlCommand(sqlformated, conWaiting);
                cmd.ExecuteNonQuery();
            }
            if (conWaiting == null) { }
            else conWaiting.Close();

        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
        }

    }

    /// <summary>
    /// Files a carresults ID into a list table. The table name is formatted into the SQL and
    /// matched by exact string for special cases: carswithoutoutput first settles this plate's
    /// earlier open and waiting rows, waitingcars stores the reason code, and carsemergency also
    /// files the ID into carstoday. All inserts use INSERT IGNORE, so filing an ID twice does
    /// nothing. Errors are logged with the caller's LineItOt marker.
    /// </summary>
    public void InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed = ESPZNotAllowed.eAllowed)
    {
        // Built before any work, so the catch can log the inputs and the marker even if the first
        // query fails.
        string msg = "idOfNewrec=" + idOfNewrec + " table=" + table + " plate=" + plate + "LINE->" + Connection.LineItOt;
        MySqlConnection con = null;
        try
        {
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log(Environment.NewLine + "..........start.........InsertToOtherTables.. " + Environment.NewLine + "plate=" + plate + Environment.NewLine + "msg=" + msg);
            }

            if ((con = NewConnection()) == null) return;
            string sql = "";

            // Gets the first ID of this plate already present in the target table, or -2 if there
            // is none.
            sql = string.Format("SELECT ID FROM {0} JOIN carresults USING(ID) WHERE plate = @plate", table);
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@plate", plate ?? "");
            object ret = cmd.ExecuteScalar();
            int existingId = ret == null ? -2 : Convert.ToInt32(ret);
            msg += " pom=" + existingId;



            if (table == "carswithoutoutput")
            {

                // Looks for a row of this plate that is both open and waiting. Such a row is taken
                // out of waitingcars and filed as denied: as input when its outputGate is empty,
                // and as output otherwise.
                sql = string.Format("SELECT ID FROM {0} JOIN waitingcars USING(ID) JOIN carresults USING(ID)  WHERE plate = @plate", table);
                cmd = new MySqlCommand(sql, con);
                cmd.Parameters.AddWithValue("@plate", plate ?? "");
                ret = cmd.ExecuteScalar();
                int waitingId = ret == null ? -2 : Convert.ToInt32(ret);
                msg += " pom2=" + waitingId + Environment.NewLine;

                if (waitingId >= 0)
                {
                    sql = string.Format("DELETE FROM  {1} WHERE id = {0}", waitingId, "waitingcars");
                    cmd = new MySqlCommand(sql, con);
                    cmd.ExecuteNonQuery();

                    sql = string.Format("SELECT outputGate FROM {0} WHERE id = '{1}'", "carresults", waitingId);
                    cmd = new MySqlCommand(sql, con);
                    object res1 = cmd.ExecuteScalar();
                    // This recursive call uses its own connection and reaches the generic INSERT
                    // IGNORE at the end for the denied table.
                    InsertToOtherTables(waitingId, Convert.ToString(res1) == "" ? "carsdeniedinput" : "carsdeniedoutput", plate, action);
                }

                // Keeps at most one open entry per plate. The older open row is moved to
                // carswithoutmergeoutput and removed from carswithoutoutput before the new ID is
                // inserted at the end of this method. Example: plate X is open as ID 10 and a new
                // entry arrives as ID 15; 10 goes to carswithoutmergeoutput and 15 becomes the
                // open row.
                if (existingId >= 0)
                {
                    InsertToOtherTables(existingId, "carswithoutmergeoutput", plate, action);
                    sql = string.Format("DELETE FROM  {1} WHERE id = {0}", existingId, table);
                    cmd = new MySqlCommand(sql, con);
                    cmd.ExecuteNonQuery();
                }
            }
            if (table == "waitingcars")
            {
    
                // Waiting rows carry the reason code in typNotAllowed. The method returns here so
                // the generic insert below does not run.
                sql = String.Format("INSERT IGNORE INTO {0} (id,typNotAllowed)", table);
                sql += String.Format(" VALUES({0},{1});", idOfNewrec.ToSQLString(), (int)WhyNotAllowed);

                cmd = new MySqlCommand(sql, con);
                cmd.ExecuteNonQuery();
                con.Close();

                return;

            }
            // An emergency row is always also filed in carstoday before the generic insert puts it
            // into carsemergency.
            if (table == "carsemergency")
            {
                InsertToOtherTables(idOfNewrec, "carstoday", plate, action);
            }

            sql = String.Format("INSERT IGNORE INTO {0}(id)", table);
            sql += String.Format("VALUES('{0}');", idOfNewrec);

            cmd = new MySqlCommand(sql, con);
            cmd.ExecuteNonQuery();
            con.Close();

           
            
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            // Errors are only logged; callers get no indication and continue with their next step.
            logMain.Log(System.Environment.NewLine + "*ERROR*ITOT*"
                + System.Environment.NewLine + msg
                + System.Environment.NewLine + ex
                + System.Environment.NewLine + "*END_ERROR*ITOT*");
        }
    }

    /// <summary>
    /// Writes data into column customp&lt;paramNumber&gt; of one carresults row that is in
    /// carstoday and not in carsemergency. With bIfLast, the target is the latest entry or exit,
    /// but only if that kind of event is also the newest overall. Without it, the latest row of the
    /// requested kind is used directly. LastInput and LastOutput stand for any gate.
    /// </summary>
    public void SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast)
    {
        MySqlConnection con = null;
        try
        {
            long recordId = -1;
            if ((con = NewConnection()) == null) return;
            string sql="";
            if(bIfLast)
            {     
                // Finds the latest entry row, restricted to the gate unless gateID is one of the
                // two pseudo names.
                string sqlm = string.Format("SELECT id,ticksInput FROM carresults NATURAL JOIN carstoday WHERE ID NOT IN (SELECT ID FROM carsemergency )");
                if (gateID != "LastInput" && gateID != "LastOutput")
                {
                    sqlm += " AND inputGate=@gateID ";
                }
                sqlm += "ORDER BY ticksInput DESC LIMIT 1";
                #region             
               
                int idIN = -1;
                long ticksIN = -1;
                int idOUT = -1;
                long ticksOUT = -1;

                DataTable dataTablex =  GetTable(sqlm, new MySqlParameter("@gateID", gateID ?? ""));
                if (dataTablex != null && dataTablex.Rows.Count == 1)
                {
                    idIN = int.Parse(dataTablex.Rows[0]["id"].ToString());
                    ticksIN = long.Parse(dataTablex.Rows[0]["ticksInput"].ToString());
                }


                string sqlmOut = string.Format("SELECT id,ticksOutput FROM carresults NATURAL JOIN carstoday WHERE  ID NOT IN (SELECT ID FROM carsemergency )");
                if (gateID != "LastInput" && gateID != "LastOutput")
                {
                    sqlmOut += " AND outputGate=@gateID ";
                }
                sqlmOut += " ORDER BY ticksOutput DESC LIMIT 1";


                dataTablex =  GetTable(sqlmOut, new MySqlParameter("@gateID", gateID ?? ""));
                if (dataTablex != null && dataTablex.Rows.Count == 1)
                {
                    idOUT = int.Parse(dataTablex.Rows[0]["id"].ToString());
                    ticksOUT = long.Parse(dataTablex.Rows[0]["ticksOutput"].ToString());
                }

                // Compares the newest entry and exit. Example: with ticksIN 1000 and ticksOUT
                // 1200, an input request returns without writing because the newest event was an
                // exit; with ticksIN 1300 the entry row gets the value. When neither row exists,
                // both ticks stay -1 and recordId becomes -1.
                if (inputType == (int)ESPZInputType.eInput || gateID == "LastInput")
                {
                    if (ticksOUT > ticksIN)
                    {
                        con.Close();

                        return;
                    }
                    else
                    {
                        recordId = idIN;
                    }

                }
                else if (inputType == (int)ESPZInputType.eOutput || gateID == "LastOutput")
                {
                    if (ticksIN > ticksOUT)
                    {
                        con.Close();

                        return;
                    }
                    else
                    {
                        recordId = idOUT;
                    }
                }
#endregion

            }
            else
            {

                // Without bIfLast, the latest row is taken directly: for any gate with the pseudo
                // names, or for this gate by entry or exit time depending on inputType.
                if (gateID == "LastInput")
                {
                    sql = "SELECT id FROM   carresults NATURAL JOIN carstoday  WHERE ID NOT IN (SELECT ID FROM carsemergency ) ";
                    sql += string.Format(" ORDER BY ticksInput DESC LIMIT 1" );

                }
                else if (gateID == "LastOutput")
                {
                    sql = "SELECT id FROM   carresults NATURAL JOIN carstoday  WHERE ID NOT IN (SELECT ID FROM carsemergency ) ";
                    sql += string.Format(" ORDER BY  ticksOutput DESC LIMIT 1" );
                }
                else
                {
                    sql =" SELECT id FROM   carresults NATURAL JOIN carstoday  WHERE ID NOT IN (SELECT ID FROM carsemergency ) ";
                    if (inputType == (int)ESPZInputType.eOutput)
                    sql += " AND outputGate=@gateID ORDER BY ticksOutput DESC LIMIT 1"; 
                    else if (inputType == (int)ESPZInputType.eInput) 
                    sql += " AND inputGate=@gateID ORDER BY ticksInput DESC LIMIT 1";
                }
                MySqlCommand cmd = new MySqlCommand(sql, con);
                cmd.Parameters.AddWithValue("@gateID", gateID ?? "");
                object res = cmd.ExecuteScalar();
                int i = (int)res;
                recordId =  Convert.ToInt64( res);
            }

            {
                try
                {
                    // paramNumber selects the column, so 2 writes customp2. A recordId of -1 from
                    // the branches above makes the statement target id -1.
                    sql = string.Format("UPDATE carresults set customp{0}=@data where id={1}", paramNumber, recordId);
                    MySqlCommand cmd = new MySqlCommand(sql, con);
                    cmd.Parameters.AddWithValue("@data", data ?? "");
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
                catch (Exception ex)
                {
                    if (con != null) con.Close();
                    logMain.Log(ex, "");
                }

            }
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
        }

    }

    /// <summary>
    /// Overwrites plate, driver fields and customp0 to customp4 of row m_id in table m_tableName.
    /// Returns true when the statement ran, whether or not a row matched.
    /// </summary>
    public bool UpdateRecord(UpdateRecordStruct uStruct)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return false;

            // Only {9} and {10} are formatted in, the row ID and the table name; everything else
            // goes through parameters.
            string sql = string.Format("UPDATE {10} SET plate = @plate, name = @name, company = @company, note = @note, customp0 = @cp0, customp1 = @cp1, customp2 = @cp2, customp3 = @cp3, customp4 = @cp4, note = @note WHERE id={9}",
                uStruct.m_plate, uStruct.m_name, uStruct.m_company, uStruct.m_note, uStruct.m_cp0, uStruct.m_cp1, uStruct.m_cp2, uStruct.m_cp3, uStruct.m_cp4, uStruct.m_id, uStruct.m_tableName, uStruct.m_note);

            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@plate", uStruct.m_plate);
            cmd.Parameters.AddWithValue("@name", uStruct.m_name);
            cmd.Parameters.AddWithValue("@company", uStruct.m_company);
            cmd.Parameters.AddWithValue("@note", uStruct.m_note);
            cmd.Parameters.AddWithValue("@cp0", uStruct.m_cp0);
            cmd.Parameters.AddWithValue("@cp1", uStruct.m_cp1);
            cmd.Parameters.AddWithValue("@cp2", uStruct.m_cp2);
            cmd.Parameters.AddWithValue("@cp3", uStruct.m_cp3);
            cmd.Parameters.AddWithValue("@cp4", uStruct.m_cp4);
            cmd.ExecuteNonQuery();
            con.Close();
            return true;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return false;
        }
    }

    /// <summary>
    /// Runs arbitrary SQL; failures are only logged.
    /// </summary>
    public void CustomExecuteNonQuery(string sql)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Adds one row to waitingCars with the driver data. Ticks and gate type are formatted in; the
    /// other values are parameters.
    /// </summary>
    public void WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;

            string sqlq = string.Format("INSERT into waitingCars ({7}) Values({0},@plate,@name,@company,@note,{5},@gateId)",
                ticks, plate.m_plate, driver.m_name, driver.m_company, driver.m_note, gateType, gateId, SWAITINGCARSIN);

            MySqlCommand cmdq = new MySqlCommand(sqlq, con);
            cmdq.Parameters.AddWithValue("@plate", plate.m_plate ?? "");
            cmdq.Parameters.AddWithValue("@name", driver.m_name ?? "");
            cmdq.Parameters.AddWithValue("@company", driver.m_company ?? "");
            cmdq.Parameters.AddWithValue("@note", driver.m_note ?? "");
            cmdq.Parameters.AddWithValue("@gateId", gateId ?? "");
            cmdq.ExecuteNonQuery();

            con.Close();

        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();

            logMain.Log(ex, "");

        }
    }

    /// <summary>
    /// Returns the first open entry of a plate from carswithoutoutput, with its entry ticks, ID and
    /// driver data. bRet stays false when no entry exists or on any error.
    /// </summary>
    public OutputCandidateMsg GetCandidateForOutput(string plate)
    {
        MySqlConnection con = null;
        try
        {
            OutputCandidateMsg retMsg = new OutputCandidateMsg();

            if ((con = NewConnection()) == null) return retMsg;

            string sql = "SELECT * from carswithoutoutput JOIN carresults using(id) WHERE plate = @plate LIMIT 1 ";

            // GetTable uses its own connection, so the one opened above serves only as a
            // reachability check and is closed right after.
            DataTable retTable = GetTable(sql, new MySqlParameter("@plate", plate ?? ""));
            con.Close();
            // A null table from a failed query makes this line throw, which the catch turns into
            // an empty message.
            if (retTable.Rows.Count == 0)
                return retMsg;
            string company = retTable.Rows[0]["company"].ToString();
            string name = retTable.Rows[0]["name"].ToString();
            string note = retTable.Rows[0]["note"].ToString();

            // Empty columns leave the message's default driver values untouched.
            if (company != "") retMsg.m_driverInfo.m_company = company;
            if (name != "") retMsg.m_driverInfo.m_name = name;
            if (note != "") retMsg.m_driverInfo.m_note = note;

            retMsg.m_inputTicks = long.Parse(retTable.Rows[0]["ticksInput"].ToString());
            retMsg.m_inputID = long.Parse(retTable.Rows[0]["id"].ToString());
            retMsg.bRet = true;
            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
                
            else con.Close();
            logMain.Log(ex, "");
            return new OutputCandidateMsg();
        }
    }

    /// <summary>
    /// Turns a NULL column into an empty string instead of letting GetString throw.
    /// </summary>
    private string GetDBString(string SqlFieldName, MySqlDataReader Reader)
    {
        string temp;
        if (Reader[SqlFieldName].Equals(DBNull.Value))
            temp = string.Empty;
        else
            temp = Reader.GetString(SqlFieldName);
        return temp;
    }

    /// <summary>
    /// Shows a modal message box first, so the call blocks until someone dismisses it. Then returns
    /// the scalar of the query, or -1 on failure.
    /// </summary>
    public long GetRealTimeTicksMainServer()
    {
        MessageBox.Show("TATO METODA SA NEPOUZIVALA:" + MethodBase.GetCurrentMethod().Name);
        {
            MySqlConnection con = null;
            try
            {
                if ((con = NewConnection()) == null) return -1;
                MySqlCommand cmd = new MySqlCommand(string.Format("SELECT type,ticks from settings where type={0}", ESPZSettingsTypes.eServerInfo), con);
                long ret = (long)cmd.ExecuteScalar();
                con.Close();
                return ret;
            }
            catch (Exception err)
            {
                if (con == null) { }
                else con.Close();
                logMain.Log(err, "");
                return -1;
            }
        }
    }

    /// <summary>
    /// Returns the last-change ticks for every settings type as a 16-slot list, with -1 for
    /// unknown. Slots come from the caller's per-server settings table, except server info,
    /// whitelist and blacklist, which come from the shared settings table. An unknown caller is
    /// registered by CheckSettingsTable; when that fails, all slots stay -1.
    /// </summary>
    public RetClass GetRealTimeTicks(string hwToken, string macAddress, string ip)
    {
        RetClass retMsg = new RetClass();
        retMsg.m_from.Clear();
        for (int i = 0; i < 16; i++)
        {
            retMsg.m_from.Add(-1);
        }

        int settingsId = CheckSettingsTable(hwToken, macAddress, ip);
        if (settingsId == -1) return retMsg;
        {
            MySqlConnection con = null;
            try
            {
                if ((con = NewConnection()) == null) return retMsg;
                DataTable retTable = GetTable(string.Format("SELECT type,ticks from settings{0}", settingsId));
                con.Close();
                if (retTable == null) return retMsg;
                int iType = -1;
                long lTicks = -1;
                foreach (DataRow row in retTable.Rows)
                {
                    int.TryParse(row["type"].ToString(), out iType);
                    long.TryParse(row["ticks"].ToString(), out lTicks);

                    // Rows with a type outside 0 to 15 are skipped so they cannot index past the
                    // list.
                    if ((iType < 0) || (iType >= 16)) continue;
                    retMsg.m_from[iType] = lTicks;
                }

                // Per-server values for these three are discarded. Blacklist is reset to -2
                // instead of -1, so without a shared blacklist row its slot differs from the other
                // unknown slots.
                retMsg.m_from[(int)ESPZSettingsTypes.eServerInfo] = -1;
                retMsg.m_from[(int)ESPZSettingsTypes.eWhitelist] = -1;
                retMsg.m_from[(int)ESPZSettingsTypes.eBlacklist] = -2;

                // The WHERE clause limits types to 3, 4 and 15, so the loop below needs no range
                // check. An empty result returns the list with the resets above.
                retTable = GetTable(string.Format("SELECT type,ticks from settings where type={0} or type={1} or type={2}", (int)ESPZSettingsTypes.eServerInfo, (int)ESPZSettingsTypes.eWhitelist, (int)ESPZSettingsTypes.eBlacklist));
                if (retTable == null || retTable.Rows.Count == 0) return retMsg;
                foreach (DataRow row in retTable.Rows)
                {
                    int.TryParse(row["type"].ToString(), out iType);
                    long.TryParse(row["ticks"].ToString(), out lTicks);
                    retMsg.m_from[iType] = lTicks;

                }
                con.Close();
                return retMsg;
            }
            catch (Exception err)
            {
                if (con == null) { }
                else con.Close();
                logMain.Log(err, "");
                return retMsg;
            }
        }
    }

    /// <summary>
    /// Returns one settings value and its ticks. Type 15 and calls without hwToken read the shared
    /// settings table; other calls read the caller's settings&lt;N&gt;, found or created by
    /// CheckSettingsTable. The first call on each instance also runs the schema upgrade in
    /// ChangesInDb.
    /// </summary>
    public GetSettingsMsg GetSettings(int typeOfSettings, string hwToken, string macAddress, string ip)
    {
        MySqlConnection con = null;
        try
        {
            // onceChanges is per instance, so each new Connection runs the upgrade check again on
            // its first GetSettings. The upgrade itself does nothing once the database is current.
            if (onceChanges)
            {
                ChangesInDb();
                onceChanges = false;
            }
           
            if (Properties.Settings.Default.logsmore)
            {
                if (7 == typeOfSettings)
                {
                    logMain.Log(hwToken + " - " + macAddress + " - " + ip + " : ");
                }
            }
            
           

            GetSettingsMsg retMsg = new GetSettingsMsg();
            string sql = "";
            // 15 is eServerInfo, which, like the lists, is stored in the shared table.
            if (15 == typeOfSettings || hwToken == "")
                sql = string.Format("SELECT value,ticks from settings where type={0}", typeOfSettings);
            else
            {
                int useSettingsTable = CheckSettingsTable(hwToken, macAddress, ip);
                if (7 == typeOfSettings)
                {
                    logMain.Log(useSettingsTable + "> ");

                }
                if (useSettingsTable == -1) return retMsg;

                sql = string.Format("SELECT value,ticks from settings{1} where type={0}", typeOfSettings, useSettingsTable);
            }

            if ((con = NewConnection()) == null) return retMsg;
            DataTable retTable = GetTable(sql);
            if (retTable == null || retTable.Rows.Count == 0)
            {
                con.Close();
                return retMsg;
            }

            // Only the first row is read. Per-server tables get type as their primary key in
            // CheckSettingsTable, so they hold at most one row per type.
            retMsg.m_settings = retTable.Rows[0]["value"].ToString();
            long.TryParse(retTable.Rows[0]["ticks"].ToString(), out retMsg.m_lastTicks);
            con.Close();
            retMsg.bRet = true;
            return retMsg;
        }
        catch (Exception err)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(err, "");
            GetSettingsMsg retMsg = new GetSettingsMsg();
            return retMsg;
        }
    }
    /// <summary>
    /// Cleared after the first upgrade attempt, even a failed one, so a failing upgrade is not
    /// retried on this instance.
    /// </summary>
    private bool onceChanges = true;
    /// <summary>
    /// Upgrades the schema starting from the minimum version in databaseInfo. The switch enters at
    /// the step after the stored version and falls through every later step with goto, collecting
    /// statements in query. That query then runs as one command with a one-hour timeout, and each
    /// step also raises minimumSupportedVersion. Example: a stored minimum of 7 starts at case 8
    /// and applies steps 8, 9 and 10; a minimum of 10 hits default and nothing runs.
    /// </summary>
    private void ChangesInDb()
    {
        MySqlConnection con = null;
        try
        {

            if ((con = NewConnection()) == null) return;
            DataSet dataSeta = new DataSet();
            MySqlCommand cmda = new MySqlCommand("Select * from databaseInfo", con);
            MySqlDataAdapter dataAdaptera = new MySqlDataAdapter();
            dataAdaptera.SelectCommand = cmda;
            dataAdaptera.Fill(dataSeta);
            dataAdaptera.Dispose();
            string sdtbVersion = dataSeta.Tables[0].Rows[0]["version"].ToString();
            string sdtbMinimumVersion = dataSeta.Tables[0].Rows[0]["minimumSupportedVersion"].ToString();
            int dtbversion;
            int.TryParse(sdtbVersion, out dtbversion);
            int dtbminversion;
            int.TryParse(sdtbMinimumVersion, out dtbminversion);

            MySqlCommand cmdq = null;
            string query = "";
            // An unparsable version counts as 0 and so starts at case 1, the full upgrade.
            switch (dtbminversion + 1)
            {
                case 1:
                case 2:
                    {
                        #region dtbupdatev2
                        
                        #region  iotaetxt
                        // These drops run immediately, each in its own try, so a column that is
                        // already missing does not stop the others. Step 2 then recreates the
                        // columns.
                        try
                        {
                            cmdq = new MySqlCommand("ALTER TABLE `users` DROP COLUMN `gate`;", con);
                            cmdq.ExecuteScalar();
                        }
                        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }

                        try
                        {
                            cmdq = new MySqlCommand("ALTER TABLE `carresults` DROP COLUMN `i1`;", con);
                            cmdq.ExecuteScalar();
                        }
                        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }

                        try
                        {
                            cmdq = new MySqlCommand("ALTER TABLE `carresults` DROP COLUMN `i2`;", con);
                            cmdq.ExecuteScalar();
                        }
                        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }

                        try
                        {
                            cmdq = new MySqlCommand("ALTER TABLE `carresults_mirror` DROP COLUMN `i1`;", con);
                            cmdq.ExecuteScalar();
                        }
                        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }

                        try
                        {
                            cmdq = new MySqlCommand("ALTER TABLE `carresults_mirror` DROP COLUMN `i2`;", con);
                            cmdq.ExecuteScalar();
                        }
                        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }

                        #endregion
                        // Step 2 re-adds the gate, i1 and i2 columns dropped above and raises the
                        // minimum to 2; later steps append to the same query.
                        query = string.Format("ALTER TABLE `users` ADD COLUMN `gate` VARCHAR(500) NOT NULL DEFAULT '''' AFTER `del`; " +
                            "ALTER TABLE `carresults` ADD COLUMN `i2` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `customp4`; " +
                            "ALTER TABLE `carresults` ADD COLUMN `i1` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `customp4`; " +
                            "UPDATE `databaseinfo` SET `minimumSupportedVersion`= 2 WHERE  `id`=0; " +

                              "ALTER TABLE `carresults_mirror` ADD COLUMN `i2` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `customp4`; " +
                            "ALTER TABLE `carresults_mirror` ADD COLUMN `i1` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `customp4`; "
                            );
                        #endregion
                        #region v2 -> v3
                        // goto case chains every later step, so one entry point applies all
                        // remaining upgrades in order.
                        goto case 3;
                    }
                case 3:
                    {
                        query += string.Format(" ALTER TABLE `carresults` ADD COLUMN `country` VARCHAR(100) " + "NOT NULL DEFAULT '''' AFTER `i2`; UPDATE `databaseinfo` "+
                            "SET `minimumSupportedVersion`= 3 WHERE  `id`=0;  " +

                              "ALTER TABLE `carresults_mirror` ADD COLUMN `country` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `i2`; "
                            );
                        #endregion
                        #region v3 -> v4
                        goto case 4;
                    }
                case 4:
                    {
                        query += string.Format(" ALTER TABLE `carresults` ADD COLUMN `speed` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `country`; "  +
                        "UPDATE `databaseinfo` " + "SET `minimumSupportedVersion`= 4 WHERE  `id`=0;  " +

                        "ALTER TABLE `carresults_mirror` ADD COLUMN `speed` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `country`; "
                            );
                        #endregion
                        #region v4 -> v5
                        goto case 5;
                    }
                case 5:
                    {
                        query += " update `carresults` set `confidenceOut` = 0 where `confidenceOut` = -2;" +
                            " update `carresults` set `confidenceIn` = 0 where `confidenceIn` = -2; " +
                            "ALTER TABLE `servers` CHANGE COLUMN `version` `version` VARCHAR(12) " +
                            "NULL DEFAULT NULL COLLATE \'utf8_slovak_ci\' AFTER `macAddress`; UPDATE `databaseinfo` SET " +
                            "`minimumSupportedVersion`= 5 WHERE  `id`=0; ";
                        #endregion
                        #region v5 -> v6
                        goto case 6;
                    }
                case 6:
                    {
                        query += " ALTER TABLE `users`ADD COLUMN `popuphold` TINYINT(1) NOT NULL DEFAULT \'0\' AFTER `gate`;" +
                            "UPDATE `databaseinfo` SET `minimumSupportedVersion`= 6 WHERE  `id`=0; ";
                        #endregion
                        #region v6 -> v7
                        goto case 7;
                    }
                case 7:
                    {
                        query += " ALTER TABLE `companies` ADD COLUMN `capacity` INT(10) NOT NULL DEFAULT \'-1\' AFTER `name`;" +
                            "UPDATE `databaseinfo` SET `minimumSupportedVersion`= 7 WHERE  `id`=0; ";
                        #endregion
                        #region v7 -> v8
                        goto case 8;
                    }
                case 8:
                    {
                        // Adds typNotAllowed, the reason column that InsertToOtherTables fills for
                        // waitingcars.
                        query += 
                            "UPDATE `databaseinfo` SET `minimumSupportedVersion`= 8 WHERE  `id`=0; " +
                            "" +
                            "ALTER TABLE `waitingcars`\r\n" +
                            "\tADD COLUMN `typNotAllowed` INT(2) NULL DEFAULT '0' AFTER `id`;\r\n" +
                            "";
                        #endregion
                        #region v8 -> v9
                        goto case 9;
                    }
                case 9:
                    {
                        // The same column is also added in step 4, so this statement runs alone
                        // with errors only logged, keeping a duplicate-column failure out of the
                        // combined query.
                        string sql = "ALTER TABLE `carresults_mirror` ADD COLUMN `speed` VARCHAR(100) NOT NULL DEFAULT '''' AFTER `country`; "  ;
                              
                        try
                        {
                            cmdq = new MySqlCommand(sql, con);
                            cmdq.CommandTimeout = 3600;
                            cmdq.ExecuteNonQuery();
                        }
                    catch (Exception e)
                    {

                        Logger.Log("\n" + ">>> carresults_mirror COLUMN speed " + "\n" + e + "\n");
                    }


                        query += "ALTER TABLE `carresults` ADD COLUMN `plate2In` VARCHAR(15) NOT NULL AFTER `speed`" +
                            ", ADD COLUMN `plate2Out` VARCHAR(15) NOT NULL AFTER `plate2In`;" + Environment.NewLine +
                            "ALTER TABLE `carresults_mirror` ADD COLUMN `plate2In` VARCHAR(15) NOT NULL AFTER `speed`" +
                            ", ADD COLUMN `plate2Out` VARCHAR(15) NOT NULL AFTER `plate2In`; " + Environment.NewLine +

                            "UPDATE `databaseinfo` " +  "SET `minimumSupportedVersion`= 9 WHERE  `id`= 0; ";
                        #endregion
                        #region v9 -> v10
                        goto case 10;
                    }
                case 10:
                    {
                        // waitingcarsall uses gate as its primary key, which the ON DUPLICATE KEY
                        // updates in WriteInput and WriteOutput rely on.
                        query += 
                            string.Format("ALTER TABLE `users` ADD COLUMN `company` VARCHAR(500) NOT NULL DEFAULT '''' AFTER `popuphold`; "+Environment.NewLine) +
                            "CREATE TABLE `waitingcarsall` (" +
                            "`gate` VARCHAR(10) NOT NULL," +
                            "`ticks` BIGINT(20) NOT NULL," +
                            "`ecv` VARCHAR(20) NOT NULL," +
                            "`inlist` TINYINT NOT NULL, " +
                            "PRIMARY KEY(`gate`)) " +
                            "COLLATE = 'utf8_slovak_ci'; " + Environment.NewLine +

                            "UPDATE `databaseinfo` " +  "SET `minimumSupportedVersion`= 10 WHERE  `id`= 0; ";
                        #endregion
                        break;
                    }
                default:    //dtb je fresh, absolutne najaktualnejsia verzia
                    break;
            }

            // A current database leaves query empty, so the method returns without touching the
            // schema.
            if (string.IsNullOrEmpty(query)) return;
            logMain.Log("DBINFO>>>> " + query);
            cmdq = new MySqlCommand(query, con);
            cmdq.CommandTimeout = 3600; //da tomu este maximalne 3600 sekund
            cmdq.ExecuteNonQuery();

        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log("DBINFO EXCEPTION>>>> " + ex);
            MySqlException mySqlEx;
            if ((mySqlEx = ex as MySqlException) != null)
            {
                logMain.Log("DBINFO MESSAGE EXCEPTION>>>> " + mySqlEx.Message);
                logMain.Log("DBINFO SOURCE EXCEPTION>>>> " + mySqlEx.Source);
                logMain.Log("DBINFO TARGETSITE EXCEPTION>>>> " + mySqlEx.TargetSite);
                logMain.Log("DBINFO NUMBER EXCEPTION>>>> " + mySqlEx.Number);

            }
        }



    }

    /// <summary>
    /// Stores a settings value with the current ticks, inserting or overwriting the row for that
    /// type. An empty hwtoken targets the shared table. Otherwise the target is the caller's
    /// settings&lt;N&gt;, resolved by GetSettingsID without registering unknown servers, so an
    /// unknown token writes nothing.
    /// </summary>
    public void WriteNewSettings(string newSettings, int typeOfSettings, string hwtoken)
    {
        MySqlConnection con = null;
        try
        {
            string sql = "";
            // The ticks stamp is what GetRealTimeTicks reports, so every write marks that settings
            // type as changed.
            long ticksNow = DateTime.Now.Ticks;
            if (hwtoken == "")
            {
                sql = string.Format("INSERT INTO settings (type, ticks, value) VALUES({0},{1},@value) ON DUPLICATE KEY UPDATE ticks=VALUES(ticks), value=VALUES(value)", typeOfSettings, ticksNow);
            }
            else
            {
                int useSettingsTable = GetSettingsID(hwtoken);
                if (useSettingsTable == -1) return;
                sql = string.Format("INSERT INTO settings{2} (type, ticks, value) VALUES({0},{1},@value) ON DUPLICATE KEY UPDATE ticks=VALUES(ticks), value=VALUES(value)", typeOfSettings, ticksNow, useSettingsTable);
            }

            if ((con = NewConnection()) == null) return;
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@value", newSettings ?? "");
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Reads a whole table and returns it as XML with schema, so the receiver can rebuild columns
    /// and types with ReadXml. Returns null when no connection opens, and an empty message with
    /// bRet false on error.
    /// </summary>
    public GetTableMSG GetTableAsDataset(string tableName)
    {

        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return null;
            DataSet dataset = new DataSet();

            MySqlCommand cmd = new MySqlCommand(String.Format("SELECT * from {0}", tableName), con);
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(dataset, tableName);
            dataAdapter.Dispose();
            GetTableMSG retMsg = new GetTableMSG();
            MemoryStream ms = new MemoryStream();
            dataset.Tables[0].WriteXml(ms, XmlWriteMode.WriteSchema);
            retMsg.m_dataTable = ms.ToArray();
            retMsg.bRet = true;
            con.Close();

            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return new GetTableMSG();
        }
    }

    /// <summary>
    /// Writes list rows from a serialized table back into the table named in the XML, one REPLACE
    /// per row. Returns true only when at least one row was written; an empty table gives false.
    /// </summary>
    public bool SetTableAsDataset(GetTableMSG gtm)
    {
        MySqlConnection con = null;
        try
        {
            con = NewConnection();
            if (con == null) return false;
            DataTable t = new DataTable();
            DataTable set = new DataTable();
            MemoryStream ms = new MemoryStream(gtm.m_dataTable);
            ms.Position = 0;
            t.ReadXml(ms);

            if (t != null)
            {
                MySqlDataAdapter dataAdapter = new MySqlDataAdapter(String.Format("SELECT * from {0}", t.TableName), con);
                dataAdapter.Fill(set);

                DataColumn[] keys = new DataColumn[1];
                keys[0] = set.Columns["id"];
                set.PrimaryKey = keys;


                MySqlCommand cmd1 = new MySqlCommand();

                int priority, invisible;
                string sql = "";

                foreach (DataRow row in t.Rows)
                {

                    // priority and invisible are stored as 1 or 0; any value other than boolean
                    // true becomes 0.
                    priority = (object.Equals(row["priority"], true)) ? 1 : 0;
                    invisible = (object.Equals(row["invisible"], true)) ? 1 : 0;
                    // A row without an ID leaves the id column out of the REPLACE. A row with id 5
                    // replaces the row whose id is 5.
                    bool hasId = !String.IsNullOrEmpty(row["id"].ToString());
                      // The table name, the optional id with its trailing comma, and the priority
                      // and invisible flags are formatted in. The plate is upper-cased by MySQL's
                      // UPPER, and the other fields are parameters.
                      sql = string.Format("REPLACE INTO {0} (" + (hasId ? "`id`,":"")+ "`plate`,`name`, `company`, `note`, `fromDate`, `toDate`, `fromTime`, `toTime`, `cardNum`, `priority`, `allow`,`invisible`) VALUES ({12} UPPER(@plate), @name, @company, @note, @fromDate, @toDate, @fromTime, @toTime, @cardNum, '{10}',@allow,'{13}'); ",
                                                    t.TableName,
                                                    row["plate"],
                                                    row["name"],
                                                    row["company"],
                                                    row["note"],
                                                    row["fromDate"],
                                                    row["toDate"],
                                                    row["fromTime"],
                                                    row["toTime"],
                                                    row["cardNum"],
                                                    priority,
                                                    row["allow"],
                                                    (hasId ? row["id"].ToSQLString() + "," :""),
                                                    invisible);
                    cmd1.CommandText = sql;
                    cmd1.Connection = con;
                    cmd1.Parameters.Clear();
                    cmd1.Parameters.AddWithValue("@plate", row["plate"].ToString());
                    cmd1.Parameters.AddWithValue("@name", row["name"].ToString());
                    cmd1.Parameters.AddWithValue("@company", row["company"].ToString());
                    cmd1.Parameters.AddWithValue("@note", row["note"].ToString());
                    cmd1.Parameters.AddWithValue("@fromDate", row["fromDate"].ToString());
                    cmd1.Parameters.AddWithValue("@toDate", row["toDate"].ToString());
                    cmd1.Parameters.AddWithValue("@fromTime", row["fromTime"].ToString());
                    cmd1.Parameters.AddWithValue("@toTime", row["toTime"].ToString());
                    cmd1.Parameters.AddWithValue("@cardNum", row["cardNum"].ToString());
                    cmd1.Parameters.AddWithValue("@allow", row["allow"].ToString());
                    cmd1.ExecuteScalar();
                }

                // sql stays empty only when the table had no rows.
                if (sql == "") return false;
                con.Close();
                return true;
            }
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Replaces the whole companies table. It is truncated first and then each row's name and
    /// capacity is inserted, so an error midway leaves only the rows inserted before it.
    /// </summary>
    public bool SaveCompanies(GetTableMSG gtm)
    {
        MySqlConnection con = null;
        try
        {
            con = NewConnection();
            if (con == null) return false;
            DataTable t = new DataTable();

            MemoryStream ms = new MemoryStream(gtm.m_dataTable);
            ms.Position = 0;
            t.ReadXml(ms);

            if (t != null)
            {
                MySqlCommand cmd1 = new MySqlCommand();
                string sql = "TRUNCATE companies";
                cmd1.CommandText = sql;
                cmd1.Connection = con;
                cmd1.ExecuteNonQuery();

                foreach (DataRow row in t.Rows)
                {
                    sql = "INSERT INTO companies (`name`,`capacity`) VALUES (@name,@capacity)";
                    cmd1.CommandText = sql;
                    cmd1.Connection = con;
                    cmd1.Parameters.Clear();
                    cmd1.Parameters.AddWithValue("@name", row["name"].ToString());
                    cmd1.Parameters.AddWithValue("@capacity", row["capacity"].ToString());
                    cmd1.ExecuteNonQuery();
                }
                
                con.Close();
                return true;
            }
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Deletes every row whose id appears in the serialized table, from the table named in the XML.
    /// Returns false on the first error, after the earlier rows are already gone.
    /// </summary>
    public bool DelRowsFromTableAsDataset(GetTableMSG retMsg)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return false;
            DataTable t = new DataTable();
            MemoryStream ms = new MemoryStream(retMsg.m_dataTable);
            ms.Position = 0;
            t.ReadXml(ms);
            foreach (DataRow row in t.Rows)
            {
                string sql = string.Format("DELETE from {0} WHERE id = @id", t.TableName);
                MySqlCommand cmd = new MySqlCommand();
                cmd.Parameters.AddWithValue("@id", row["id"].ToString());
                cmd.CommandText = sql;
                cmd.Connection = con;
                cmd.ExecuteNonQuery();
            }

            con.Close();
            return true;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Runs arbitrary SQL and returns the result as XML with schema, or null on failure.
    /// </summary>
    public GetTableMSG GetTableAsDatasetCustom(string sql)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return null;
            DataTable dataset = new DataTable();

            MySqlCommand cmd = new MySqlCommand(sql, con);
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(dataset);
            dataAdapter.Dispose();
            GetTableMSG retMsg = new GetTableMSG();
            MemoryStream ms = new MemoryStream();
            // DataTable.WriteXml refuses a table without a name, and a table filled from a free
            // query has none, so a fixed name is set.
            if (dataset.TableName == "") dataset.TableName = "T1UNIONT2";
            dataset.WriteXml(ms, XmlWriteMode.WriteSchema);
            retMsg.m_dataTable = ms.ToArray();
            retMsg.bRet = true;
            con.Close();

            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return null;
        }
    }

    //0-default,1-white,2-black
    public void UpdateOnePass(int listType, string plate, int value)
    {

        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            string tableName = "";
            int typeOfSetting = 0;
            // Only the two list types are handled; any other value closes the connection and
            // returns without a change.
            if (listType == (int)ESPZInList.eInBlacklist)
            {
                typeOfSetting = (int)ESPZSettingsTypes.eBlacklist;
                tableName = "blackList";
            }
            else if (listType == (int)ESPZInList.eInWhitelist)
            {
                typeOfSetting = (int)ESPZSettingsTypes.eWhitelist;
                tableName = "whiteList";
            }
            else
            {
                con.Close();
                return;
            }

            // Sets allow for every row with this plate in the chosen list.
            string sql = string.Format("Update  {0} Set allow={1} WHERE plate = @plate", tableName, value);
            MySqlCommand cmd = new MySqlCommand();
            cmd.Parameters.AddWithValue("@plate", plate ?? "");
            cmd.CommandText = sql;
            cmd.Connection = con;

            cmd.ExecuteNonQuery();
            // Touching the list's ticks in the shared settings table makes GetRealTimeTicks report
            // a new change time for that list.
            sql = string.Format("Update  settings Set ticks={0} WHERE type = {1}", DateTime.Now.Ticks, typeOfSetting);
            cmd.CommandText = sql;
            cmd.Connection = con;
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Loads the black or white list into a dictionary keyed by upper-cased plate. Other list types
    /// return an empty message with bRet false.
    /// </summary>
    public GetListMsg GetList(int listType)
    {
        MySqlConnection con = null;
        try
        {
            GetListMsg retMsg = new GetListMsg();
            if ((con = NewConnection()) == null) return retMsg;
            string tableName = "";
            if (listType == (int)ESPZInList.eInBlacklist)
                tableName = "blackList";
            else if (listType == (int)ESPZInList.eInWhitelist)
                tableName = "whiteList";
            else
            {
                con.Close();
                return retMsg;
            }

            DataTable retTable = GetTable(string.Format("SELECT * from {0}", tableName));
            if (retTable == null) return retMsg;
            foreach (DataRow row in retTable.Rows)
            {
                DriverInfo tmpInfo = new DriverInfo();
                tmpInfo.m_name = row["name"].ToString();
                tmpInfo.m_plate = row["plate"].ToString().ToUpper();
                tmpInfo.m_company = row["company"].ToString();
                tmpInfo.m_note = row["note"].ToString();
                tmpInfo.m_from = row["fromDate"].ToString();
                tmpInfo.m_to = row["toDate"].ToString();
                tmpInfo.m_fromTime = row["fromTime"].ToString();
                tmpInfo.m_toTime = row["toTime"].ToString();
                // Non-numeric allow or cardNum values leave 0, which TryParse assigns on failure.
                int.TryParse(row["allow"].ToString(), out tmpInfo.m_onePass);
                int.TryParse(row["cardNum"].ToString(), out tmpInfo.m_cardNumber);

                // TryParse accepts only True or False text, so anything else, including 1 or 0,
                // counts as false.
                try { if(!bool.TryParse(row["priority"].ToString(), out tmpInfo.m_priority)) tmpInfo.m_priority=false;  } catch { tmpInfo.m_priority = false; }
                try { if (!bool.TryParse(row["invisible"].ToString(), out tmpInfo.m_invisible)) tmpInfo.m_invisible = false; }
                catch { tmpInfo.m_invisible = false; }
                // priorityCount counts every priority row, including rows with an empty or
                // duplicate plate that do not end up in the dictionary.
                if (tmpInfo.m_priority) retMsg.priorityCount++;
                // Later rows with the same plate overwrite earlier ones, and rows with an empty
                // plate are skipped.
                if(tmpInfo.m_plate!="")retMsg.m_list[tmpInfo.m_plate.ToUpper()] = tmpInfo;
            }
            con.Close();
            retMsg.bRet = true;
            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return new GetListMsg();
        }
    }

    /// <summary>
    /// Maps company name to capacity. The capacity cast needs an Int32 column value; if it throws,
    /// the catch returns the dictionary filled up to that row.
    /// </summary>
    public GetCompaniesMsg GetCompanies()
    {
        MySqlConnection con = null;
        GetCompaniesMsg res = new GetCompaniesMsg();
        res.m_list = new System.Collections.Generic.Dictionary<string, int>();
        try
        {
            if ((con = NewConnection()) == null) return res;
            string tableName = "companies";

            DataTable retTable = GetTable(string.Format("SELECT * from {0}", tableName));
            if (retTable == null) return res;
            foreach (DataRow row in retTable.Rows)
                res.m_list[row["name"].ToString()]=(int)row["capacity"];
            con.Close();
            return res;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return res;
        }
    }

    /// <summary>
    /// Returns the single oldest waiting event, ordered by exit ticks and then by entry ticks and
    /// optionally limited to a gate list, as XML with schema. bRet is false when nothing is
    /// waiting.
    /// </summary>
    public GetTableMSG GetFirstWaiting(string gates)
    {
        MySqlConnection con = null;
        string tableName = "waitingcars";
        try
        {
            if ((con = NewConnection()) == null) return null;
            DataSet dataset = new DataSet();
            string where = "";
            // An empty list or a lone apostrophe means no gate filter.
            if (!String.IsNullOrEmpty(gates) && gates != "'")
            {
                where = string.Format(" WHERE inputgate in ( {0}) or outputgate in ( {1}) ", gates.ToSQLString(), gates.ToSQLString());
            }
            // Without a filter, the oldest waiting event across all gates is returned.
            MySqlCommand cmd = new MySqlCommand(string.Format("SELECT * from {0} JOIN carresults USING(id) {1} ORDER BY ticksoutput,ticksinput LIMIT 1", tableName, where), con);
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(dataset, tableName);
            dataAdapter.Dispose();
            if (dataset.Tables[0].Rows.Count == 0)
            {
                con.Close();
                return new GetTableMSG() { bRet = false };
            }

            GetTableMSG retData = new GetTableMSG();
            MemoryStream ms = new MemoryStream();
            dataset.Tables[0].WriteXml(ms, XmlWriteMode.WriteSchema);
            retData.m_dataTable = ms.ToArray();

            retData.bRet = true;

            con.Close();
            return retData;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return new GetTableMSG();
        }
    }

    /// <summary>
    /// Moves a waiting event into carsdeniedinput or carsdeniedoutput according to action and
    /// removes it from waitingcars. Negative IDs and other actions change nothing but still return
    /// true; false means an error.
    /// </summary>
    public bool DeleteWaitingCar(int id, int action, string plate)
    {
        string tableNameWL = "waitingcars";
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return false;
            string sql = "";
            if (id >= 0)
            {

                if (action == (int)ESPZInputType.eInput)
                {
                    InsertToOtherTables(id, "carsdeniedinput", plate, action);
                    sql = string.Format("DELETE FROM  {1} WHERE id =  {0}", id, tableNameWL);
                    MySqlCommand cmd = new MySqlCommand(sql, con);
                    cmd.ExecuteNonQuery();

                }
                if (action == (int)ESPZInputType.eOutput)
                {
                    InsertToOtherTables(id, "carsdeniedoutput", plate, action);
                    sql = string.Format("DELETE FROM  {1} WHERE id =  {0}", id, tableNameWL);
                    MySqlCommand cmd = new MySqlCommand(sql, con);
                    cmd.ExecuteNonQuery();

                }
            }
            if (con != null) con.Close();
            return true;

        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Returns whether the ID is still in waitingcars. When the query fails it returns true, so a
    /// failed check reports the car as still waiting.
    /// </summary>
    public bool StillExistWaitingCar(int id)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return false;
            MySqlCommand cmd = new MySqlCommand(string.Format("SELECT count(*) FROM waitingcars WHERE id = {0}", id), con);
            long availableIds=(long)cmd.ExecuteScalar();
            con.Close();
            return availableIds != 0;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return true;
    }

    /// <summary>
    /// REPLACE overwrites an existing row with the same key instead of failing. Ticks and emergency
    /// are formatted in; the gate is a parameter.
    /// </summary>
    public void WriteWaitingOrder(long ticks, string gateID, int emergency)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            MySqlCommand cmd = new MySqlCommand(String.Format("REPLACE into waitingOrders (ticks,gateID,emergency) VALUES({0},@gateID,{1})", ticks, emergency), con);
            cmd.Parameters.AddWithValue("@gateID", gateID ?? "");
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Returns true only when at least one row for the gate was deleted.
    /// </summary>
    public bool DeleteWaitingOrder(string gateID)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return false;
            MySqlCommand cmd = new MySqlCommand("DELETE FROM waitingOrders WHERE gateId=@gateID", con);
            cmd.Parameters.AddWithValue("@gateID", gateID ?? "");
            int ret = cmd.ExecuteNonQuery();
            con.Close();
            return ret == 0 ? false : true;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Maps gate ID to emergency value from waitingOrders; any error returns an empty message with
    /// bRet false.
    /// </summary>
    public WaitingOrdersMsg GetWaitingOrders()
    {
        MySqlConnection con = null;
        try
        {
            WaitingOrdersMsg retMsg = new WaitingOrdersMsg();
            con = NewConnection();
            if (con == null) return retMsg;
            DataSet dataset = new DataSet();
            MySqlCommand cmd = new MySqlCommand("SELECT * from waitingOrders", con);
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(dataset);
            dataAdapter.Dispose();
            for (int i = 0; i < dataset.Tables[0].Rows.Count; i++)
            {
                int emergency = int.Parse(dataset.Tables[0].Rows[i]["emergency"].ToString());
                retMsg.m_list.Add(dataset.Tables[0].Rows[i]["gateId"].ToString(), emergency);
            }

            retMsg.bRet = true;

            con.Close();
            return retMsg;

        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return new WaitingOrdersMsg();
        }
    }

    /// <summary>
    /// Checks a client's schema versions against databaseInfo and, when they are compatible,
    /// returns the client's settings table ID from CheckSettingsTable; -1 means incompatible or
    /// failed. Example: with the database at version 10 and minimum 8, a client at 11 is refused, a
    /// client at 9 with minimum 7 is refused, and a client at 9 with minimum 8 is accepted.
    /// </summary>
    public int CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip)
    {
        MySqlConnection con = null;
        try
        {

            con = NewConnection();
            if (con == null) return -1;
            DataSet dataSet = new DataSet();
            MySqlCommand cmd = new MySqlCommand("Select * from databaseInfo", con);
            MySqlDataAdapter dataAdapter = new MySqlDataAdapter();
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(dataSet);
            dataAdapter.Dispose();
            string sdtbVersion = dataSet.Tables[0].Rows[0]["version"].ToString();
            string sdtbMinimumVersion = dataSet.Tables[0].Rows[0]["minimumSupportedVersion"].ToString();
            int dtbversion;
            int.TryParse(sdtbVersion, out dtbversion);
            int dtbminversion;
            int.TryParse(sdtbMinimumVersion, out dtbminversion);
            if (dtbVersion > dtbversion) return -1;
            if (dtbVersion < dtbversion && dtbMinVersion < dtbminversion) return -1;

            con.Close();
            return CheckSettingsTable(hwToken, macAddress, ip);


        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return -1;
        }
    }

    /// <summary>
    /// Finds the server row for hwToken, inserting one with a placeholder name when it is missing,
    /// keeps its IP up to date, and makes sure settings&lt;N&gt; and log&lt;N&gt; exist for its ID
    /// N. Returns N, or -1 on failure.
    /// </summary>
    public int CheckSettingsTable(string hwToken, string macAddress, string ip)
    {
        MySqlConnection con = null;
        try
        {
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log(hwToken + macAddress + ip);
            }

            int settingsID = -1;
            if ((con = NewConnection()) == null)
            {
                logMain.Log("-1 1"); return -1;
            }

            // hwToken alone identifies a server; the mac address and ip are only stored.
            DataTable Id_table = GetTable("SELECT id,ip FROM servers WHERE hwToken=@hwToken LIMIT 1 ", new MySqlParameter("@hwToken", hwToken ?? ""));

            // After the insert, the row is read again to get its generated ID; a second miss
            // returns -1.
            if (Id_table == null || Id_table.Rows.Count == 0)
            {
                MySqlCommand cmd = new MySqlCommand("INSERT into servers (ip,name,hwToken,macAddress) Values(@ip,@name,@hwToken,@macAddress)", con);
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.Parameters.AddWithValue("@name", "Meno");
                cmd.Parameters.AddWithValue("@hwToken", hwToken ?? "");
                cmd.Parameters.AddWithValue("@macAddress", macAddress ?? "");
                cmd.ExecuteScalar();
                Id_table = GetTable("SELECT id,ip FROM servers WHERE hwToken=@hwToken LIMIT 1 ", new MySqlParameter("@hwToken", hwToken ?? ""));
                if (Id_table == null || Id_table.Rows.Count == 0)
                {
                    logMain.Log("-1 2"); return -1;
                }
            }
            int.TryParse(Id_table.Rows[0]["id"].ToString(), out settingsID);
            string ipdat = Id_table.Rows[0]["ip"].ToString();

            // A stored empty IP stays empty; only a different non-empty IP is overwritten.
            if (ipdat != "" && ipdat != ip)
            {
                string sql = string.Format("UPDATE servers SET ip=@ip WHERE id='{0}'", settingsID);
                MySqlCommand cmd = new MySqlCommand(sql, con);
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.ExecuteScalar();
            }

            // Per-server settings table, created only if it is missing.
            MySqlCommand cmdTable = new MySqlCommand(string.Format("CREATE TABLE IF NOT EXISTS settings{0} (type int(11) NOT NULL,ticks bigint(20) NOT NULL,value text NOT NULL)", settingsID), con);
            cmdTable.ExecuteScalar();

            // Adding the key fails once the key exists, so this exception is expected on every
            // call after the first and is ignored.
            cmdTable = new MySqlCommand(string.Format("ALTER TABLE settings{0} ADD PRIMARY KEY (type);", settingsID), con);
            try
            {
                cmdTable.ExecuteScalar();
            }
            catch (Exception)
            {
            }

            cmdTable = new MySqlCommand(string.Format("CREATE TABLE IF NOT EXISTS log{0} (id bigint(20) NOT NULL,dateTime varchar(22) COLLATE utf8_slovak_ci NOT NULL,ticks bigint(20) NOT NULL,log text COLLATE utf8_slovak_ci NOT NULL,type int(11) NOT NULL)", settingsID), con);
            cmdTable.ExecuteScalar();
            // log<N> follows the same pattern: the key and auto-increment are added once, and the
            // duplicate-key message is not printed on later calls.
            cmdTable = new MySqlCommand(string.Format("ALTER TABLE log{0} ADD PRIMARY KEY  (id);" +
                "ALTER TABLE log{0} MODIFY id bigint(20) NOT NULL AUTO_INCREMENT;", settingsID), con);
            try
            {
                cmdTable.ExecuteScalar();
            }
            catch (Exception ex)
            {

                if (ex.Message != "Multiple primary key defined") Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());

            }
            con.Close();
            logMain.Log("ID " + settingsID);
            return settingsID;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return -1;
        }
    }

    /// <summary>
    /// Looks up the server ID for hwtoken without registering unknown servers; returns -1 when the
    /// token is unknown or on error.
    /// </summary>
    public int GetSettingsID(string hwtoken)
    {
        MySqlConnection con = null;
        try
        {
            int settingsID = -1;
            if ((con = NewConnection()) == null) return -1;
            DataTable Id_table = GetTable("SELECT id FROM servers WHERE hwToken =@hwToken LIMIT 1 ", new MySqlParameter("@hwToken", hwtoken ?? ""));
            if (Id_table == null || Id_table.Rows.Count == 0)
            {
                return -1;
            }
            int.TryParse(Id_table.Rows[0]["id"].ToString(), out settingsID);
            con.Close();
            return settingsID;

        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return -1;
        }
    }

    /// <summary>
    /// Lists all servers and adds each one's license and server-info settings through GetSettings.
    /// Because GetSettings goes through CheckSettingsTable, this also prepares the tables of every
    /// listed server.
    /// </summary>
    public ServersInfo GetServersInfo()
    {
        MySqlConnection con = null;
        try
        {
            ServersInfo retMsg = new ServersInfo();
            if ((con = NewConnection()) == null) return retMsg;

            DataTable Id_table = GetTable("SELECT * from servers");
            if (Id_table == null || Id_table.Rows.Count == 0) return retMsg;

            ServerInfoMsg sim;
            foreach (DataRow row in Id_table.Rows)
            {
                sim = new ServerInfoMsg();
                sim.m_name = row["name"].ToString();
                sim.m_ip = row["ip"].ToString();
                sim.m_macAddress = row["macAddress"].ToString();
                sim.m_hwToken = row["hwToken"].ToString();
                sim.m_id = row["id"].ToString();
                sim.m_version = row["version"].ToString();

                retMsg.m_list.Add(sim);
            }
            con.Close();

            // 7 is eLicense. Each GetSettings call opens its own connections, one server after
            // another, and a missing value leaves the field at its default.
            foreach (ServerInfoMsg info in retMsg.m_list)
            {
                GetSettingsMsg gsmLicense = GetSettings(7, info.m_hwToken, info.m_macAddress, info.m_ip);
                if (gsmLicense.bRet)
                {
                    info.m_license = gsmLicense.m_settings;
                }

                GetSettingsMsg gsmServerSet = GetSettings((int)ESPZSettingsTypes.eServerInfo, info.m_hwToken, info.m_macAddress, info.m_ip);
                if (gsmServerSet.bRet)
                {
                    info.m_serverSetting = gsmServerSet.m_settings;
                }
            }
            retMsg.bRet = true;
            con.Close();
            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return new ServersInfo();
        }
    }

    /// <summary>
    /// Creates a user, or overwrites the existing one with the same name. Returns 0 on success and
    /// -1 for an empty hash, no connection or an error. Role, permission flags and popuphold are
    /// formatted into the SQL; the text fields are parameters.
    /// </summary>
    public int CreateUser(string userName, int role, string hashPass, bool edit, bool popup, bool gates, bool delete,bool companies, string gateList ,bool popuphold,string company)
    {
        MySqlConnection con = null;
        try
        {

            if (hashPass == "") return -1;
            if ((con = NewConnection()) == null) return -1;


            MySqlCommand cmd = new MySqlCommand("SELECT id FROM users WHERE userName=@userName", con);
            cmd.Parameters.AddWithValue("@userName", userName);
            object resStr = cmd.ExecuteScalar();
            // A missing user gives null from ExecuteScalar and so -1, which selects the INSERT
            // branch.
            int ret = ((int?)resStr).GetValueOrDefault(-1);
            if (ret != -1)
            {
                // REPLACE with the existing id keeps the user's id while rewriting every column.
                string sql = string.Format("Replace INTO users (hashPass,role,userName,Edit,Popup,gates,companies,del,gate,id,popuphold,company) VALUES(@hashPass,{0},@userName,{1},{2},{3},{4},{5},@gate,{6},{7},@company)",
                                            role, edit, popup, gates, companies, delete, ret, popuphold);
                // For id 0, the statement is followed by a DELETE of the row with id 0.
                if (ret == 0) sql += " ; DELETE FROM users where id = 0";
                cmd = new MySqlCommand(sql, con);

            }
            else
                cmd = new MySqlCommand(string.Format("INSERT INTO users (hashPass,role,userName,Edit,Popup,gates,companies,del,gate,popuphold,company) VALUES(@hashPass,{0},@userName,{1},{2},{3},{4},{5},@gate,{6},@company)",
                                            role, edit, popup, gates, companies, delete, popuphold), con);
            cmd.Parameters.AddWithValue("@hashPass", hashPass);
            cmd.Parameters.AddWithValue("@userName", userName);
            cmd.Parameters.AddWithValue("@gate", gateList);
            cmd.Parameters.AddWithValue("@company", company);
            cmd.ExecuteNonQuery();
            con.Close();
            return 0;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return -1;
        }


    }

    /// <summary>
    /// Deletes only when both name and ID match, and returns 0 even if no row matched.
    /// </summary>
    public int DeleteUser(string userName, int id)
    {
        MySqlConnection con = null;
        try
        {

            if ((con = NewConnection()) == null) return -1;
            MySqlCommand cmd = new MySqlCommand(string.Format("DELETE FROM users WHERE userName=@userName and id={0}", id), con);
            cmd.Parameters.AddWithValue("@userName", userName);
            cmd.ExecuteNonQuery();
            con.Close();
            return 0;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return -1;
        }

    }

    /// <summary>
    /// An empty hash is ignored; otherwise every row with this user name gets the new hash.
    /// </summary>
    public void ChangeUserPass(String userName, String hashPass)
    {
        MySqlConnection con = null;
        try
        {
            if (hashPass == "") return;

            if ((con = NewConnection()) == null) return;

            MySqlCommand cmd = new MySqlCommand("UPDATE users set hashPass=@hashPass WHERE userName=@userName", con);
            cmd.Parameters.AddWithValue("@hashPass", hashPass);
            cmd.Parameters.AddWithValue("@userName", userName);
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Returns true when a connection can be opened, false otherwise.
    /// </summary>
    public bool SPZTSSTESTCONNECTION()
    {
        MySqlConnection con = NewConnection();
        if (con == null) return false;
        con.Close();
        return true;
    }
    /// <summary>
    /// Compares the stored hash with the given one. On a match it returns the user's role,
    /// permissions, gate list and company; an unknown user or a wrong hash returns default
    /// permissions.
    /// </summary>
    public UserPermissions CheckUser(string userName, string hashPass)
    {
        logMain.Log("CheckUser");
        MySqlConnection con = null;
        try
        {

            UserPermissions retMsg = new UserPermissions();
            if (hashPass == "") return retMsg;
            if ((con = NewConnection()) == null) return retMsg;


            MySqlCommand userCmd = new MySqlCommand("SELECT * from users WHERE userName=@userName", con);
            userCmd.Parameters.AddWithValue("@userName", userName);
            DataTable userRows = new DataTable();
            MySqlDataAdapter userAdapter = new MySqlDataAdapter();
            userAdapter.SelectCommand = userCmd;
            userAdapter.Fill(userRows);
            userAdapter.Dispose();
            int urole = -1;
            if (userRows == null || userRows.Rows.Count == 0) { }
            else
            {
                String storedHash = userRows.Rows[0]["hashPass"].ToString();
                String role = userRows.Rows[0]["role"].ToString();
                int.TryParse(role, out urole);
                // A wrong hash returns right away, so the role is set only after the hash matches.
                if (hashPass == storedHash) retMsg.m_userRole = urole;
                else return retMsg;
                // bool.TryParse leaves false for any text other than True or False.
                bool.TryParse(userRows.Rows[0]["Edit"].ToString(), out retMsg.m_bEdit);
                bool.TryParse(userRows.Rows[0]["Popup"].ToString(), out retMsg.m_bPopup);
                bool.TryParse(userRows.Rows[0]["popuphold"].ToString(), out retMsg.m_bPopupHold);
                bool.TryParse(userRows.Rows[0]["gates"].ToString(), out retMsg.m_bGates);
                bool.TryParse(userRows.Rows[0]["companies"].ToString(), out retMsg.m_bCompanies);
                bool.TryParse(userRows.Rows[0]["del"].ToString(), out retMsg.m_bDelete);
                retMsg.m_Gate = userRows.Rows[0]["gate"].ToString();
                retMsg.m_Company = userRows.Rows[0]["company"].ToString();
                retMsg.m_userName = userName;
            }
            if (urole == -1)
            {
                MySqlCommand cmd = new MySqlCommand(string.Format("SELECT COUNT(*) FROM users WHERE role={0}", (int)UserRole.eAdminUser), con);

                long userCount = (long)cmd.ExecuteScalar();
                if (userCount == 0 && userName=="admin") 
                {
                    string helppass = ServerCommon.GetHash("admin");
                }
            }

            con.Close();
            return retMsg;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return new UserPermissions();
        }
    }
    /// <summary>
    /// Builds the optional suffix of image file names: an underscore, the ticks formatted with
    /// m_pictureFormat, then every PLATE replaced with the plate. Example: format HHmm_PLATE at
    /// 14:05 for plate AB123 gives _1405_AB123. An empty format or any error gives an empty string.
    /// </summary>
    private string CreateImagePath(ImageInfoMsg imageInfo)
    {
        try
        {

            if (m_pictureFormat == "") return "";

            DateTime inputT = new DateTime(imageInfo.ticks);
            string imagePathP = "";

            imagePathP = "_" + inputT.ToString(m_pictureFormat);
            imagePathP = imagePathP.Replace("PLATE", imageInfo.plate);
            return imagePathP;
        }
        catch
        {
            return "";
        }

    }

    /// <summary>
    /// Saves the image bytes as JPEG into the day folder. First images are named
    /// &lt;id&gt;_HH_mm_ss_ff&lt;suffix&gt;.jpg, and second images end in _s.jpg instead of .jpg.
    /// GetImage, GetImages and ImagePath rebuild the same names from the same ticks, id and suffix,
    /// so all four must stay in step. Null bytes or a missing image root save nothing.
    /// </summary>
    public void SaveImage(ImageInfoMsg imageInfo)
    {
        string lInfo = "";
        try
        {
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log("Saveimage ");
                lInfo +=
                         "imgArray=" + ((imageInfo.imgArray == null) ? "NULL" : imageInfo.imgArray.Length.ToString()) + Environment.NewLine +
                        "plate=" + imageInfo.plate + Environment.NewLine +
                        "..........................." + Environment.NewLine;
                Logger.Log(lInfo);
                Console.WriteLine(lInfo);
                lInfo = "";
            }
            // With no bytes there is nothing to decode, so the method stops before any folder is
            // created.
            if (imageInfo.imgArray == null) return;

            DateTime inputT = new DateTime(imageInfo.ticks);

            if (imageInfo.imgArray != null)
            {
                MemoryStream ms = new System.IO.MemoryStream(imageInfo.imgArray);
                Image image = Image.FromStream(ms);
                // Creates the day folder here if it is missing. An empty result means there is no
                // image root or creation failed, and then nothing is written.
                string dirPath = CreateImageDirectory(inputT.ToString(m_fileFormat));
                lInfo += "dirpath" + dirPath + Environment.NewLine;
                string pathImg = CreateImagePath(imageInfo);
                lInfo += "pathImg" + pathImg + Environment.NewLine;
                Logger.Log(lInfo);
                Console.WriteLine(lInfo);
                lInfo = "";
                // Text is drawn onto the image itself before the region rectangle, so both end up
                // in the saved file.
                if (m_writeIntoPicture)
                {
                    PointF firstLocation = new PointF(10f, 10f);
                    PointF secondLocation = new PointF(10f, 40f);
                    PointF pathLocation = new PointF(10f, 70f);
                    Graphics graphics = Graphics.FromImage(image);
                    Font goodFont = new Font("Arial", 17);

                    graphics.DrawString(inputT.ToString(m_fileFormat), goodFont, Brushes.Red, firstLocation);
                    graphics.DrawString(inputT.ToString("HH_mm_ss_ff"), goodFont, Brushes.Red, secondLocation);
                    graphics.DrawString(pathImg, goodFont, Brushes.Red, pathLocation);

                }


                if (dirPath != "")
                {
                    if (imageInfo.bSecond)
                    {
                       
                        // Example: id G1 at 08:15:30.12 with no suffix gives G1_08_15_30_12_s.jpg
                        // in the day folder.
                        string PathPictureSec = dirPath + @"\" + imageInfo.id + "_" + inputT.ToString("HH_mm_ss_ff") + pathImg + "_s.jpg";
                        lInfo += "_s= " + PathPictureSec + Environment.NewLine;
                        Logger.Log(lInfo);
                        Console.WriteLine(lInfo);
                        lInfo = "";

                        try
                        {
                            if (imageInfo.drawRegion && imageInfo.rect != "")
                            {
                                DrawRegionRectangle(image, imageInfo);
                            }

                            image.Save(Path.GetFullPath(PathPictureSec), ImageFormat.Jpeg);

                        }
                        catch(Exception ex)
                        {
                            // When the save fails, the image is copied into a new bitmap and saved
                            // under the same name with another _s.jpg appended. GetImages looks
                            // for that name and prefers it when it is newer.
                            Console.WriteLine("Riadeny catch(ak fotka sa neda prepisat tak sa ulozi do alternativneho subru)"+ex.Message);
                            image = new Bitmap(image);
                            image.Save(Path.GetFullPath(PathPictureSec + "_s.jpg"),ImageFormat.Jpeg);
                            image.Dispose();
                        }
                    }
                    else
                    {

                        // Uses the same name pattern without _s.
                        string PathPicture = dirPath + @"\" + imageInfo.id + "_" + inputT.ToString("HH_mm_ss_ff") + pathImg + ".jpg";
                        lInfo += "_f =" + PathPicture + Environment.NewLine;
                        Logger.Log(lInfo);
                        Console.WriteLine(lInfo);
                        lInfo = "";
                        if (imageInfo.drawRegion && imageInfo.rect != "")
                        {
                            DrawRegionRectangle(image, imageInfo);
                        }
                        image.Save(Path.GetFullPath(PathPicture), ImageFormat.Jpeg);
                    }
                }
                image.Dispose();
            }
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log(Environment.NewLine + "......Saveimage.....end................");
            }
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
            logMain.Log(lInfo + Environment.NewLine + "......Saveimage.....end................");
        }

    }

    /// <summary>
    /// Draws a 3-pixel red frame from a rect string in the order top,left,right,bottom. Example:
    /// "10,20,200,80" gives a rectangle at x 20, y 10, 180 wide and 70 high. A string with fewer
    /// than four parts throws into SaveImage's handlers, and unparsable numbers draw nothing.
    /// </summary>
    private void DrawRegionRectangle(Image img, ImageInfoMsg imageInfo)
    {
        string[] rectParts = imageInfo.rect.Split(new char[] { ',' });
        int top, left, bottom, right;
        if (int.TryParse(rectParts[0], out top) &&
            int.TryParse(rectParts[1], out left) &&
            int.TryParse(rectParts[2], out right) &&
            int.TryParse(rectParts[3], out bottom))
        {
            var graphics = Graphics.FromImage(img);
            Rectangle rect = new Rectangle(left, top, right - left, bottom - top);
            Pen pen = new Pen(Color.Red, 3);
            graphics.DrawRectangle(pen, rect);
            graphics.Dispose();
        }
    }

    /// <summary>
    /// Returns only the file name of the first image for these ticks, gate and plate, the same name
    /// SaveImage uses; callers store it in carresults as i1 or i2. Second images, a missing image
    /// root and errors all give "__". The day folder is created as a side effect.
    /// </summary>
    public string ImagePath(ImageInfoMsg imageInfo)
    {
        string lInfo = "";
        try
        {
            DateTime inputT = new DateTime(imageInfo.ticks);
            
            string dirPath = CreateImageDirectory(inputT.ToString(m_fileFormat));
            lInfo += "dirpath" + dirPath + Environment.NewLine;
            string pathImg = CreateImagePath(imageInfo);
            lInfo += "pathImg" + pathImg + Environment.NewLine;
           

            if (dirPath != "")
            {
                if (!imageInfo.bSecond)
                {

                    // Example: id G1 at 08:15:30.12 with suffix _AB123 gives
                    // G1_08_15_30_12_AB123.jpg.
                    string PathPicture = imageInfo.id + "_" + inputT.ToString("HH_mm_ss_ff") + pathImg + ".jpg";
                    lInfo += "_f =" + PathPicture + Environment.NewLine;
                    return PathPicture;
                }
            }
            if (Properties.Settings.Default.logsmore)
            {
                logMain.Log(Environment.NewLine + "......Saveimage.....end................");
            }
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
            logMain.Log(lInfo + Environment.NewLine + "......Saveimage.....end................");
        }
        return "__";
    }

    /// <summary>
    /// Loads the first image for the given ticks and gate. It tries the exact name first, then any
    /// file in the day folder that starts with &lt;id&gt;_HH_mm_ss_ff, ends in jpg and is not a
    /// second image; the last match wins. Returns an empty message when nothing is found or on
    /// error.
    /// </summary>
    public ImageInfoMsg GetImage(ImageInfoMsg msg)
    {
        try
        {
            ImageInfoMsg retMsg = new ImageInfoMsg();
            DateTime inputT = new DateTime(msg.ticks);
            string dirPath = CreateImageDirectory(inputT.ToString(m_fileFormat));
            string pathImg = CreateImagePath(msg);
            // Built without an extension; .jpg or the second-image suffixes are appended where
            // needed.
            string fullPath = dirPath + @"\" + msg.id + "_" + inputT.ToString("HH_mm_ss_ff") + pathImg;

            if (dirPath != "")
            {
                if (System.IO.File.Exists(fullPath + ".jpg"))
                {
                    Image image = Image.FromFile(Path.GetFullPath(fullPath + ".jpg"));
                    retMsg.imgArray = ServerCommon.Image2Byte(image);
                    image.Dispose();
                }
                else
                {
                    // The fallback ignores the suffix, so images saved under another picture
                    // format are still found.
                    string prefix = msg.id + "_" + inputT.ToString("HH_mm_ss_ff");
                    string[] filesLike = System.IO.Directory.GetFiles(dirPath, prefix + "*jpg");
                    foreach (string s in filesLike)
                    {
                        if (s.Contains("_s.jpg"))
                        {
                            continue;
                        }
                        Image image = Image.FromFile(s);
                        retMsg.imgArray = ServerCommon.Image2Byte(image);
                        image.Dispose();
                    }
                }
            }
            return retMsg;
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
            return new ImageInfoMsg();
        }
    }

    /// <summary>
    /// Loads both images of an event at once: img1 is the first image and img2 the second. When the
    /// exact first name exists, the second is looked up by exact name. Otherwise the day folder is
    /// scanned by the time prefix, and files containing _s.jpg go to img2.
    /// </summary>
    public ImagesInfoMsg GetImages(ImageInfoMsg msg)
    {
        try
        {
            ImagesInfoMsg retMsg = new ImagesInfoMsg();
            DateTime inputT = new DateTime(msg.ticks);
            string dirPath = CreateImageDirectory(inputT.ToString(m_fileFormat));
            string pathImg = CreateImagePath(msg);
            string fullPath = dirPath + @"\" + msg.id + "_" + inputT.ToString("HH_mm_ss_ff") + pathImg;

            if (dirPath == "") return retMsg;
            if (System.IO.File.Exists(fullPath + ".jpg"))
            {
                Image image = ImgFromFileLowQuality(fullPath + ".jpg");
                retMsg.img1.imgArray = ServerCommon.Image2Byte(image);
                image.Dispose();
                #region img2
                try
                {

                if (System.IO.File.Exists(fullPath + "_s.jpg"))
                {
                    image = ImgFromFileLowQuality(fullPath + "_s.jpg");
                    retMsg.img2.imgArray = ServerCommon.Image2Byte(image);
                    image.Dispose();
                }

                // The fallback copy written by SaveImage replaces img2 only when its write time is
                // newer than the normal second image's.
                if (System.IO.File.Exists(fullPath + "_s.jpg_s.jpg"))
                {
                    image = ImgFromFileLowQuality(fullPath + "_s.jpg_s.jpg");
                    if (System.IO.File.GetLastWriteTime(fullPath + "_s.jpg_s.jpg") > System.IO.File.GetLastWriteTime(fullPath + "_s.jpg"))
                        retMsg.img2.imgArray = ServerCommon.Image2Byte(image);
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
            }
            #endregion  //img2
            }
            else
            {
                string prefix = msg.id + "_" + inputT.ToString("HH_mm_ss_ff");
                string[] filesLike = System.IO.Directory.GetFiles(dirPath, prefix + "*jpg");
                foreach (string s in filesLike)
                {
                    if (s.Contains("_s.jpg"))
                    {
                        try { 
                        Image image = ImgFromFileLowQuality(s);
                        retMsg.img2.imgArray = ServerCommon.Image2Byte(image);
                        image.Dispose();
                        if (System.IO.File.Exists(fullPath + "_s.jpg_s.jpg"))
                        {
                            image = ImgFromFileLowQuality(fullPath + "_s.jpg_s.jpg");
                            if (System.IO.File.GetLastWriteTime(fullPath + "_s.jpg_s.jpg") > System.IO.File.GetLastWriteTime(fullPath + "_s.jpg"))
                                retMsg.img2.imgArray = ServerCommon.Image2Byte(image);
                            image.Dispose();
                        }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
                        }
                    }
                    else
                    {
                        Image image = ImgFromFileLowQuality(s);
                        retMsg.img1.imgArray = ServerCommon.Image2Byte(image);
                        image.Dispose();
                    }
                }
            }

            return retMsg;
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
            return new ImagesInfoMsg();
        }
    }

    /// <summary>
    /// Loads a file as an Image, returning null after logging on failure. The file stays open until
    /// the image is disposed, which every caller here does right after converting it.
    /// </summary>
    private System.Drawing.Image ImgFromFileLowQuality(string s)
    {
        try
        {
            return Image.FromFile(Path.GetFullPath(s));
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");
            Console.WriteLine(ex);
            return null;
        }


    }

    /// <summary>
    /// Returns the first installed encoder whose MIME type matches exactly, or null.
    /// </summary>
    private static ImageCodecInfo GetEncoderInfo(String mimeType)
    {
        int j;
        ImageCodecInfo[] encoders;
        encoders = ImageCodecInfo.GetImageEncoders();
        for (j = 0; j < encoders.Length; ++j)
        {
            if (encoders[j].MimeType == mimeType)
                return encoders[j];
        }
        return null;
    }

    /// <summary>
    /// Returns the installed decoder whose format GUID matches the given format, or null.
    /// </summary>
    private System.Drawing.Imaging.ImageCodecInfo GetEncoder(ImageFormat format)
    {

        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
            {
                return codec;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns root plus day name, creating the folder if needed. An empty root or a failed
    /// creation gives an empty string, which every image method treats as no storage.
    /// </summary>
    private string CreateImageDirectory(string dat)
    {
        try
        {
            if (m_imageDirectory == "") return "";
            string dirPath = m_imageDirectory + dat;
            if (System.IO.Directory.Exists(dirPath))
            {
                return dirPath;
            }
            else
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dirPath);
                    return dirPath;
                }
                catch
                {
                    return "";
                }
            }
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "");

        }
        return "";

    }

    /// <summary>
    /// Appends a message to the log table named after id, matching the log&lt;N&gt; tables created
    /// by CheckSettingsTable. Ticks and type are formatted in; text and date are parameters. Errors
    /// are swallowed without logging.
    /// </summary>
    public void WriteLog(string message, string id, long ticks, int msgType, string dateTime)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            // Backticks in id are doubled so the name remains one quoted identifier.
            string tableName = "`log" + id.Replace("`", "``") + "`";
            string sql = string.Format("INSERT INTO {0} (ticks, log, type,dateTime) VALUES({1},@log,{2},@dateTime)", tableName, ticks, msgType);
            
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@log", message);
            cmd.Parameters.AddWithValue("@dateTime", dateTime);
            cmd.ExecuteNonQuery();
            con.Close();
            return;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            return;
        }
    }

    /// <summary>
    /// Joins a waiting event to an earlier row. id_new receives the edited plate and driver data
    /// plus the exit time, date and gate, and leaves carswithoutoutput; id_old is removed from
    /// waitingcars and deleted from carresults. id_new is then filed in carstoday. Returns false on
    /// any error, possibly after some statements have already run.
    /// </summary>
    public bool DelFromCWOandInsertToCarResults(int id_new,int id_old, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId)
     {
         MySqlConnection con = null;
         try
        {
            if ((con = NewConnection()) == null) return false;

            string sql = string.Format("UPDATE carresults SET PLATE=@plate, COMPANY=@company, NAME=@name, dateOutput=@dateOutput, ticksOutput = '{0}',outputGate = @gate,note=@note WHERE id= '{1}'", 
                                        mTicks, id_new);
            MySqlCommand cmdUpdate = new MySqlCommand(sql, con);
            cmdUpdate.Parameters.AddWithValue("@plate", txtPlate ?? "");
            cmdUpdate.Parameters.AddWithValue("@company", txtCompany ?? "");
            cmdUpdate.Parameters.AddWithValue("@name", txtName ?? "");
            cmdUpdate.Parameters.AddWithValue("@dateOutput", ServerCommon.ToSQLDate(new DateTime(mTicks)));
            cmdUpdate.Parameters.AddWithValue("@gate", mGateId ?? "");
            cmdUpdate.Parameters.AddWithValue("@note", txtNote ?? "");
            cmdUpdate.ExecuteNonQuery();
            sql = string.Format("DELETE FROM carswithoutoutput WHERE id='{0}'", id_new);
            new MySqlCommand(sql, con).ExecuteNonQuery();
            sql = string.Format("DELETE FROM waitingcars WHERE id='{0}'", id_old);
            new MySqlCommand(sql, con).ExecuteNonQuery();
            sql = string.Format("DELETE FROM carresults WHERE id='{0}'", id_old);
            int ret=new MySqlCommand(sql, con).ExecuteNonQuery();
            Logger.Log("DELETE from carresults: "+ ret);

            LineItOt = 3003;
            InsertToOtherTables(id_new, "carstoday", txtPlate, (int)ESPZInputType.eOutput);
            if (con != null) con.Close();
            return true;
        }
        catch (Exception ex)
        {
            if (con == null) { }
            else con.Close();
            logMain.Log(ex, "");
            return false;
        }
    }

    /// <summary>
    /// Turns waiting row id into an open entry: it leaves waitingcars, gets the edited plate and
    /// driver data, and is inserted into carswithoutoutput.
    /// </summary>
    public void InsertToCWOorCR(int id, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            string sql = string.Format("DELETE FROM waitingcars WHERE id='{0}'", id);
            new MySqlCommand(sql, con).ExecuteNonQuery();
            sql = string.Format("UPDATE carresults SET PLATE=@plate, COMPANY=@company, NAME=@name, NOTE = @note WHERE id= '{0}'",
                                           id);
            MySqlCommand cmdUpdate = new MySqlCommand(sql, con);
            cmdUpdate.Parameters.AddWithValue("@plate", txtPlate ?? "");
            cmdUpdate.Parameters.AddWithValue("@company", txtCompany ?? "");
            cmdUpdate.Parameters.AddWithValue("@name", txtName ?? "");
            cmdUpdate.Parameters.AddWithValue("@note", txtNote ?? "");
            cmdUpdate.ExecuteNonQuery();
            sql = string.Format("SELECT ID FROM {0} JOIN carresults USING(ID) WHERE plate = @plate", "carswithoutoutput");
            MySqlCommand cmdSelect = new MySqlCommand(sql, con);
            cmdSelect.Parameters.AddWithValue("@plate", txtPlate ?? "");
            object existingId = cmdSelect.ExecuteScalar();
            // When the plate already has an open row, InsertToOtherTables retires that older row
            // to carswithoutmergeoutput and settles any of the plate's rows that are both open and
            // waiting.
            if (existingId != null)
            {
         
                InsertToOtherTables(id, "carswithoutoutput", txtPlate, (int)ESPZInputType.eInput);
            }
            sql = string.Format("INSERT INTO carswithoutoutput (id)  VALUES ('{0}')", id);
            new MySqlCommand(sql, con).ExecuteNonQuery();
            if (con != null) con.Close();

        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        
    }

    /// <summary>
    /// Inserts an exit-only row into the given table with the exit date and ticks, and returns true
    /// when the statement ran.
    /// </summary>
    public bool InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
    {
        MySqlConnection con = null;
        try
        {
            con = NewConnection();
            string sql = string.Format("INSERT INTO {1} (`plate`,`name`, `company`, `note`, `dateOutput`,`ticksOutput`,`inputGate` ) VALUES (@plate,@name, @company, @note, @dateOutput, '{0}', @gate)",
                                  mTicks, tablename);
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@plate", txtPlate ?? "");
            cmd.Parameters.AddWithValue("@name", txtName ?? "");
            cmd.Parameters.AddWithValue("@company", txtCompany ?? "");
            cmd.Parameters.AddWithValue("@note", txtNote ?? "");
            cmd.Parameters.AddWithValue("@dateOutput", ServerCommon.ToSQLDate(new DateTime(mTicks)));
            cmd.Parameters.AddWithValue("@gate", mGateId ?? "");
            cmd.ExecuteNonQuery();
            if (con != null) con.Close();
            return true;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
        return false;
    }

    /// <summary>
    /// Archives old visits. Every carresults row whose entry and exit ticks both lie at or before
    /// midnight days ago is copied to carresults_mirror and removed from carresults, carstoday,
    /// carswithoutoutput and waitingcars. A temporary table snapshots the rows first, so every
    /// DELETE works on the same set.
    /// </summary>
    public void MoveToMirror(int days, int mirrorDays)
    {
        MySqlConnection con = null;
        string sql="";
        try
        {
            if ((con = NewConnection()) == null) return;
            string sqlTemplate = "CREATE TEMPORARY TABLE tableDel "+
                "SELECT * FROM carresults " +
                "   WHERE (ticksOutput <= {0} AND ticksInput <= {0}); " +
                   "DELETE FROM carstoday WHERE id IN (SELECT id FROM tableDel); " +
                   "DELETE FROM carswithoutoutput WHERE id IN (SELECT id FROM tableDel); " +
                   "DELETE FROM waitingcars WHERE id IN (SELECT id FROM tableDel); " +
                   "REPLACE INTO carresults_mirror SELECT * FROM tableDel; " +
                   " DELETE FROM carresults WHERE id IN (SELECT id FROM tableDel); " +
                    "DROP TABLE tableDel;";
            // DateTime.Today is local midnight, so the cut-off falls on a day boundary; with days
            // 90 it is midnight 90 days back, not the current time minus 90 days.
            DateTime limitDate = DateTime.Today;
            limitDate= limitDate.AddDays(-days);
            sql = string.Format(sqlTemplate,limitDate.Ticks);

            new MySqlCommand(sql, con).ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            Logger.Log(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + string.Format(" >> {0}",sql));
            if (con != null) con.Close();
            logMain.Log(ex, "");
            con.Close();
        }
    }

    public void EMPTYMETOD(int days, int mirrorDays)
    {

        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return;
            con.Close();
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            con.Close();
        }

    }

    /// <summary>
    /// Deletes day folders under dir whose name, parsed with m_fileFormat, is more than days days
    /// before today. Example: with days 30, a folder 31 days old is deleted and one exactly 30 days
    /// old is kept, because the parsed day plus 30 must be earlier than today. Folders that do not
    /// parse are skipped.
    /// </summary>
    public void DeleteImages(int days, string dir = "")
    {
        try
        {
            if (dir != "")
            {
                string[] directories = System.IO.Directory.GetDirectories(dir);
                foreach (string d in directories)
                {
                    try
                    {
                        // Strips dir and one separator character, so dir is expected without a
                        // trailing separator.
                        string dirName = d.Remove(0, dir.Length + 1);
                        if (DateTime.ParseExact(dirName, m_fileFormat, new System.Globalization.CultureInfo("en-US")).AddDays(days).Date < DateTime.Now.Date)
                        {
                            Directory.Delete(d, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
        }
    }

    /// <summary>
    /// Stores the version string for the server with this hwToken; an unknown token changes
    /// nothing.
    /// </summary>
    public void UpdateVersionOfSPZserver(string hwToken, string version)
    {
        MySqlConnection conn = null;
        try
        {
            conn = NewConnection();
            string sqlUpdate = "UPDATE servers SET `version`= @version WHERE hwToken = @hwToken";
            MySqlCommand cmd = new MySqlCommand(sqlUpdate, conn);
            cmd.Parameters.AddWithValue("@version", version ?? "");
            cmd.Parameters.AddWithValue("@hwToken", hwToken ?? "");
            cmd.ExecuteNonQuery();

            if (conn != null) conn.Close();
        }
        catch (Exception ex)
        {
            if (conn != null) conn.Close();
            logMain.Log(ex, "");
        }
    }

    public string GetVersionOfSPZserver(string hwToken)
    {
        MySqlConnection conn = null;
        try
        {
            conn = NewConnection();
            string sqlUpdate = "SELECT version FROM servers  WHERE hwToken = @hwToken";
            MySqlCommand cmd = new MySqlCommand(sqlUpdate, conn);
            cmd.Parameters.AddWithValue("@hwToken", hwToken ?? "");
            // An unknown token makes ExecuteScalar return null, which throws here and ends in the
            // catch with an empty string.
            string ret = cmd.ExecuteScalar().ToString();
            if (conn != null) conn.Close();
            return ret;
        }
        catch (Exception ex)
        {
            if (conn != null) conn.Close();
            logMain.Log(ex, "");
            return "";
        }
    }

    /// <summary>
    /// Returns the file version of the running assembly; the database connection plays no part in
    /// the result.
    /// </summary>
    public string GetVersionOfMainServer()
    {
        MySqlConnection conn = null;
        try
        {
            conn = NewConnection();
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(
                                                    System.Reflection.Assembly.GetExecutingAssembly().Location);
            string strver = versionInfo.FileVersion;
            if (conn != null) conn.Close();
            return strver;
        }
        catch (Exception ex)
        {
            if (conn != null) conn.Close();
            logMain.Log(ex, "");
            return "";
        }
    }

    /// <summary>
    /// Returns the running assembly's file version, the same value as GetVersionOfMainServer.
    /// </summary>
    public string GetLatestVersion()
    {
        MySqlConnection conn = null;
        try
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(
                                                            System.Reflection.Assembly.GetExecutingAssembly().Location);
            string strver = versionInfo.FileVersion;
         
            return strver;
        }
        catch (Exception ex)
        {
            if (conn != null) conn.Close();
            logMain.Log(ex, "");
            return "";
        }
    }

    /// <summary>
    /// Appends one base64 chunk of an update file to update/&lt;Filename&gt;.tmp, so chunks must
    /// arrive in order, and a leftover .tmp from an earlier attempt is appended to. The path is
    /// relative to the current working directory. Returns false when decoding or writing fails.
    /// </summary>
    public bool PastePartOfUpdateFile(string file, int size, string Filename)
    {

        FileStream newFile = null;
        try
        {
            Filename += ".tmp";
            string dirPath = "update/";
            if (!System.IO.Directory.Exists(dirPath))
                System.IO.Directory.CreateDirectory(dirPath);
            newFile = new FileStream(dirPath + Filename, FileMode.Append);
            // Any file name containing spzserver marks a server update as pending.
            if (Filename.Contains("spzserver")) m_spzserverUpdateState = 1;
            byte[] bytes = Convert.FromBase64String(file);
            // Writes size bytes of the decoded chunk; a size larger than the decoded length throws
            // and returns false.
            newFile.Write(bytes, 0, size);
            newFile.Close();
            return true;
        }
        catch
        {
            if (newFile != null) newFile.Close();
        }
        return false;
    }

    /// <summary>
    /// Finishes an update once the .tmp file's length in bytes equals kb. For ids above -1, the
    /// server update is copied to its final name and announced to that server through its update
    /// settings entry. For -1 and below, the main server installer is copied and started. Returns
    /// false when the length differs or on error; a missing .tmp file returns true without doing
    /// anything.
    /// </summary>
    public bool CheckSumAndInstall(long kb, int id)
    {
        FileStream fs = null;
        try
        {
            if (id > -1)
            {
                string path = "update/spzserver_update.exe";
                path += ".tmp";
                if (System.IO.File.Exists(path))
                {
                    fs = new FileStream(path, FileMode.Open);
                    long byteLength = fs.Length;
                    fs.Close();
                    if (kb == byteLength)
                    {
                        string path1 = path.Replace(".tmp", "");
                        File.Copy(path, path1, true);
                        File.Delete(path);
                        // Finds the hwToken of server id, so the selfupdate value is written into
                        // that server's own settings table. An unmatched id leaves the token
                        // empty, and the value then goes to the shared table.
                        ServersInfo msge = GetServersInfo();
                        string hwtoken = "";
                        foreach (var item in msge.m_list)
                        {
                            if (int.Parse(item.m_id) == id)
                                hwtoken = item.m_hwToken;
                        }
                        WriteNewSettings("selfupdate", (int)Connection.ESPZSettingsTypes.eUpdateSettings, hwtoken);

                        m_spzserverUpdateState = -1;
                    }
                    else
                        return false;
                }

            }
            else
            {
                string path = "update/mainserver_update.exe";
                path += ".tmp";
                if (File.Exists(path))
                {
                    fs = new FileStream(path, FileMode.Open);
                    long byteLength = fs.Length;
                    fs.Close();
                    if (kb == byteLength)
                    {
                        string path1 = path.Replace(".tmp", "");
                        // Processes whose names match the temporary or final installer path are
                        // killed before the installer file is overwritten.
                        Process[] pp = Process.GetProcessesByName(path);
                        foreach (var process in pp)
                        {
                            process.Kill();
                        }
                        Process[] pp2 = Process.GetProcessesByName(path1);
                        foreach (var process in pp2)
                        {
                            process.Kill();
                        }
                        File.Copy(path, path1, true);
                        File.Delete(path);

                        // The installer is started with silent-install switches and is not waited
                        // for; the method returns true right after.
                        Process.Start(path1, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART ");

                    }
                    else
                        return false;
                }

            }

            return true;

        }
        catch (Exception)
        {
            if (fs != null) fs.Close();
            return false;
        }
    }

    /// <summary>
    /// Returns the number of 8192-byte chunks in update/spzserver_update.exe, rounded up, so a
    /// 20000-byte file gives 3. Returns -1 when the file cannot be opened.
    /// </summary>
    public int GetCountofSizeSPZupdateFile()
    {
        FileStream fs = null;
        try
        {
            string path = "update/";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            string file = path + "spzserver_update.exe";
            int bufferSize = 8192;
            fs = new System.IO.FileStream(file, System.IO.FileMode.Open);
            int countPartsfile = Convert.ToInt32(Math.Ceiling((decimal)fs.Length / bufferSize));
            if (fs != null) fs.Close();
            return countPartsfile;

        }
        catch (Exception ex)
        {
            if (fs != null) fs.Close();
            return -1;
        }
    }

    /// <summary>
    /// Returns chunk number count of update/spzserver_update.exe as base64, starting at byte count
    /// × 8192; count 2 reads from byte 16384. Only the bytes actually read are encoded, so the last
    /// chunk is shorter and a count past the end gives an empty string. A missing file is created
    /// empty and also gives an empty string.
    /// </summary>
    public string DownloadPartOfSpzserverUpdate(int count)
    {
        FileStream fs = null;
        try
        {
            string file = "spzserver_update.exe";
            int bufferSize = 8192;
            byte[] buffer = null;
            string path = "update/";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            fs = new System.IO.FileStream(path + file, System.IO.FileMode.OpenOrCreate);
            buffer = new Byte[bufferSize];
            fs.Seek(bufferSize * count, SeekOrigin.Begin);
            int n = fs.Read(buffer, 0, bufferSize);
            fs.Close();
            return Convert.ToBase64String(buffer, 0, n);

        }
        catch (Exception)
        {
            if (fs != null) fs.Close();
        }
        if (fs != null) fs.Close();
        return "";
    }

    /// <summary>
    /// Deletes one settings-type row from the per-server settings table found for the given token
    /// through GetSettingsID.
    /// </summary>
    public void DelFromSettingsFromSettings(string macadd, int type)
    {
        MySqlConnection con = null;
        try
        {
            int id=GetSettingsID(macadd);
            if ((con = NewConnection()) == null) return ;
            string sql = string.Format("DELETE FROM settings{0} WHERE type={1}", id, type);
            MySqlCommand cmd = new MySqlCommand(sql, con);
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
        }
    }

    /// <summary>
    /// Runs a query and parses its first value as a count. A non-numeric value gives 0, and a
    /// failure or no connection gives -1.
    /// </summary>
    public long GetCountofSelect(string str)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return -1;
            MySqlCommand cmd = new MySqlCommand(str, con);
            object ret = cmd.ExecuteScalar();
            long countRows=0;
            long.TryParse(ret.ToString(),out countRows);
            con.Close();
            return countRows;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return -1;
        }
    }
    
    /// <summary>
    /// Returns the hwToken registered for ip. When more than one server shares the ip, the count is
    /// returned instead, as text. No match gives an empty string, and a failure gives "-1".
    /// </summary>
    public string GetHWTokenORFail(string ip)
    {
        MySqlConnection con = null;
        try
        {
            if ((con = NewConnection()) == null) return (-1).ToString();
            string str1 = "SELECT count(*) from servers where ip = @ip";
            MySqlCommand cmd = new MySqlCommand(str1, con);
            cmd.Parameters.AddWithValue("@ip", ip);
            long ret = (long)cmd.ExecuteScalar();
            if (ret > 1)
            {
                con.Close();
                return ret.ToString();
            }
            cmd = new MySqlCommand("SELECT hwToken from servers where ip = @ip", con);
            cmd.Parameters.AddWithValue("@ip", ip);
            string hwToken = cmd.ExecuteScalar() + "";
            con.Close();
            return hwToken;
        }
        catch (Exception ex)
        {
            if (con != null) con.Close();
            logMain.Log(ex, "");
            return (-1).ToString();
        }
        
    }

    /// <summary>
    /// Appends to the static buffer shared by every instance; nothing here limits its length.
    /// </summary>
    public void ResponseFromTcpAcquired(string responseString)
    {

        m_ResponseFromTcpAcquired += responseString;
    }

    public string Get_ResponseFromTcpAcquired()
    {
        return m_ResponseFromTcpAcquired;
    }

    /// <summary>
    /// The second argument is a count, not an end index: with "abcdef", (1, 2) leaves "adef".
    /// Out-of-range values are printed and leave the buffer unchanged.
    /// </summary>
    public void Clear_ResponseFromTcpAcquired(int startind, int endind)
    {
        try { m_ResponseFromTcpAcquired = m_ResponseFromTcpAcquired.Remove(startind, endind); }
        catch (Exception ex) { Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString()); }
    }

    /// <summary>
    /// Static, so every Connection in the process appends to and reads the same text.
    /// </summary>
    public static string m_ResponseFromTcpAcquired = "";

    /// <summary>
    /// Stops the service and starts it again. The start is attempted even when stopping failed, for
    /// example because the service was already stopped.
    /// </summary>
    public void RestartSPZserver()
    {

        try
        {
            if (StopSPZservice())
            {
            }
            StartSPZservice();
        }
        catch (Exception ex)
        {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex.ToString());
        }
    }

    /// <summary>
    /// Starts the named Windows service and waits up to 7 seconds for Running; a timeout or any
    /// other error is logged and returns false.
    /// </summary>
    private bool StartSPZservice()
    {
        ServiceController controller = new ServiceController("SPZServerService");
        try
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(7000);
            logMain.Log("Starting spz service");
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
            return true;
        }
        catch (Exception ex)
        {
            logMain.Log(ex, "Starting spz service EX");
            return false;

        }
    }

    /// <summary>
    /// Stops the service and waits up to 7 seconds for Stopped. On failure only a fixed message is
    /// logged, not the exception, and the method returns false.
    /// </summary>
    private bool StopSPZservice()
    {
        ServiceController controller = new ServiceController("SPZServerService");
        try
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(7000);
            logMain.Log("Stoping spz service");
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return true;
        }
        catch (Exception ex)
        {
            logMain.Log("Stoping spz service EX");
            return false;
        }
    }
}
}
