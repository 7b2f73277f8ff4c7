/*
 * Exercises the database layer through IRPCService against the local MariaDB. Most tests call a
 * Connection directly; two go through RPCMiddleLayer. Each call is checked by querying the tables
 * it should change with the Db helpers. Tests make their own plates, gates, users and server
 * tokens with Db.Unique and remove what they created at the end, so they can share one database.
 * The last test points at an unreachable host, and runs RPCMiddleLayer.Init in a child process, so
 * the write to its registry stays apart.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Job 16: the database layer, by purpose, through Connection as IRPCService against the local MariaDB.
    public class DatabaseTests
    {
        /// <summary>
        /// The IP every simulated server reports to CheckDatabase, GetRealTimeTicks and
        /// GetSettings.
        /// </summary>
        const string Ip = "127.0.0.1";

        [Fact]
        public void PassInThenOut_AndARefusedPassWaitsWithItsReason()
        {
            IRPCService db = Db.Connect();
            string plate = Db.Unique("P"), gateIn = Db.Unique("IN"), gateOut = Db.Unique("OUT");
            // One tick count serves the input, and plus one minute the output, so the candidate's
            // m_inputTicks can be compared exactly.
            long ticksIn = DateTime.Now.Ticks;
            // With its second-to-last flag true, WriteInput files an allowed entry: a carresults
            // row plus a carswithoutoutput row until the car leaves. With the flag false, below,
            // the entry goes to waitingcars instead.
            db.WriteInput(ticksIn, new PlateInfo { m_plate = plate, m_confidence = 90 }, "in", 0, "Jan", "Firma", "", gateIn, true, 0);
            Assert.Equal(1, Db.Count("carswithoutoutput JOIN carresults USING(id) WHERE plate=@p0", plate));
            // GetCandidateForOutput finds the open entry by plate and returns its input ticks and
            // the driver's company for the exit.
            OutputCandidateMsg candidate = db.GetCandidateForOutput(plate);
            Assert.True(candidate.bRet);
            Assert.Equal(ticksIn, candidate.m_inputTicks);
            Assert.Equal("Firma", candidate.m_driverInfo.m_company);

            // The output moves the pass from carswithoutoutput to carstoday with both gates set,
            // so afterwards no candidate remains for the plate.
            db.WriteOutput(new PlateInfo { m_plate = plate, m_confidence = 90 }, ticksIn + TimeSpan.TicksPerMinute, gateOut, 0, true, 0, "", "", "", 0);
            Assert.Equal(1, Db.Count("carstoday JOIN carresults USING(id) WHERE plate=@p0 AND inputGate=@p1 AND outputGate=@p2", plate, gateIn, gateOut));
            Assert.Equal(0, Db.Count("carswithoutoutput JOIN carresults USING(id) WHERE plate=@p0", plate));
            Assert.False(db.GetCandidateForOutput(plate).bRet);

            string refused = Db.Unique("R");
            // A refused entry carrying m_TypZakazu eInBlacklist keeps that reason in waitingcars
            // as typNotAllowed.
            db.WriteInput(ticksIn, new PlateInfo { m_plate = refused, m_TypZakazu = ESPZNotAllowed.eInBlacklist }, "in", 2, "", "", "", gateIn, false, 0);
            Assert.Equal((int)ESPZNotAllowed.eInBlacklist, Db.Sql("SELECT typNotAllowed FROM waitingcars JOIN carresults USING(id) WHERE plate=@p0", refused).Rows[0][0]);

            // The operator lets the refused car out as a parked one: that pass is closed, the refused one goes.
            string parked = Db.Unique("P");
            db.WriteInput(ticksIn, new PlateInfo { m_plate = parked }, "in", 0, "", "", "", gateIn, true, 0);
            int idParked = Id(parked), idRefused = Id(refused);
            // The parked car's id comes first and the refused car's second: the first pass is
            // closed at gateOut and the second loses its carresults row.
            Assert.True(db.DelFromCWOandInsertToCarResults(idParked, idRefused, parked, "", "", "", ticksIn + TimeSpan.TicksPerMinute, gateOut));
            Assert.Equal(1, Db.Count("carstoday JOIN carresults USING(id) WHERE id=@p0 AND outputGate=@p1", idParked, gateOut));
            Assert.Equal(0, Db.Count("carresults WHERE id=@p0", idRefused));
            Db.ForgetGates(gateIn, gateOut);
            Db.Sql("DELETE FROM carstoday WHERE id=@p0", idRefused);
        }

        static int Id(string plate)
        {
            // Reads the first matching row, so the plate must exist; the Db.Unique plates here
            // match one row each.
            return (int)Db.Sql("SELECT id FROM carresults WHERE plate=@p0", plate).Rows[0][0];
        }

        [Fact]
        public void RefusedPassesAreFiledAsDeniedInputOrOutput()
        {
            // Through the middle layer, pointed again at the registry's server.
            IRPCService db = new RPCMiddleLayer(Db.Connect());
            // ChangeServer is given the server value stored in the registry, and the connection
            // test below must succeed against it.
            string server = "";
            Settings.GetValue("server", ref server, "", 2);
            db.ChangeServer(server);
            Assert.True(db.SPZTSSTESTCONNECTION());

            // A refused output is filed as a denied output when another car leaves by its gate.
            string gate = Db.Unique("G"), refusedOut = Db.Unique("O");
            // A refused output waits at this gate until DelFromWCAndInsertToCDIorCDOafterOutput
            // runs for another plate leaving by it, which files it in carsdeniedoutput.
            db.WriteOutput(new PlateInfo { m_plate = refusedOut }, DateTime.Now.Ticks, gate, 0, false, 0, "", "", "", 0);
            db.DelFromWCAndInsertToCDIorCDOafterOutput(Db.Unique("P"), gate);
            Assert.Equal(1, Db.Count("carsdeniedoutput WHERE id=@p0", Id(refusedOut)));

            // A refused input still waiting but also without output is filed as a denied input when the car comes in again.
            string plate = Db.Unique("I");
            db.WriteInput(DateTime.Now.Ticks, new PlateInfo { m_plate = plate }, "in", 0, "", "", "", gate, false, 0);
            int refusedIn = Id(plate);
            // Adding the waiting refused entry to carswithoutoutput by hand sets up a refused
            // input that also lacks an output.
            Db.Sql("INSERT INTO carswithoutoutput (id) VALUES (@p0)", refusedIn);
            // The allowed re-entry of the same plate at the same gate files that earlier entry in
            // carsdeniedinput, not in carsdeniedoutput.
            db.WriteInput(DateTime.Now.Ticks, new PlateInfo { m_plate = plate }, "in", 0, "", "", "", gate, true, 0);
            Assert.Equal(1, Db.Count("carsdeniedinput WHERE id=@p0", refusedIn));
            Assert.Equal(0, Db.Count("carsdeniedoutput WHERE id=@p0", refusedIn));
            Db.ForgetGates(gate);
        }

        [Fact]
        public void SecondPlatesAndMissingSettingsLeaveNoConnectionOpen()
        {
            IRPCService db = Db.Connect();
            string gate = Db.Unique("G"), plate = Db.Unique("S");
            long ticks = DateTime.Now.Ticks;
            // Clearing all pools first closes idle pooled connections, so the baseline counts only
            // connections really in use.
            MySqlConnection.ClearAllPools();
            long before = OpenConnections();
            // A second plate on both input and output, then GetSettings for server -1, are the
            // paths checked for leaked connections.
            db.WriteInput(ticks, new PlateInfo { m_plate = plate, m_secondPlate = Db.Unique("T") }, "in", 0, "", "", "", gate, true, 0);
            db.WriteOutput(new PlateInfo { m_plate = plate, m_secondPlate = Db.Unique("T") }, ticks + TimeSpan.TicksPerMinute, gate, 0, true, 0, "", "", "", 0);
            Assert.False(db.GetSettings(-1, "", "", "").bRet);
            // Other tests' lanes may still hold a connection for a moment; a leaked one stays open.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { MySqlConnection.ClearAllPools(); return OpenConnections() <= before; }, 5000));
            Db.ForgetGates(gate);
        }

        static long OpenConnections()
        {
            // Counts the MariaDB sessions using this database, including the one running the
            // query; the baseline counts it too, so the comparison stays even.
            return Db.Count("information_schema.PROCESSLIST WHERE DB=DATABASE()");
        }

        [Fact]
        public void ListsTakeNewRowsAndOnePasses_CompaniesTheirCapacity()
        {
            IRPCService db = Db.Connect();
            // List 1 is the whiteList table and list 2 the blackList table. GetList and
            // UpdateOnePass take the number, while GetTableAsDataset takes the name.
            foreach (var list in new[] { Tuple.Create(1, "whiteList"), Tuple.Create(2, "blackList") })
            {
                string plate = Db.Unique("L");
                DataTable table = db.GetTableAsDataset(list.Item2).GetDatatable();
                // The fetched table keeps its columns but loses its rows, so only the new row is
                // sent back.
                table.Clear();
                DataRow row = table.NewRow();
                row["plate"] = plate;
                row["name"] = "Jan";
                row["fromDate"] = "1.1.2024";
                row["priority"] = true;
                row["allow"] = 0;
                table.Rows.Add(row);
                var xml = new MemoryStream();
                // WriteSchema puts the column definitions in the XML with the rows, so a DataTable
                // with the same columns can be read back from the bytes alone.
                table.WriteXml(xml, XmlWriteMode.WriteSchema);
                Assert.True(db.SetTableAsDataset(new GetTableMSG { bRet = true, m_dataTable = xml.ToArray() }));

                DriverInfo driver = db.GetList(list.Item1).m_list[plate];
                Assert.Equal("Jan", driver.m_name);
                Assert.True(driver.m_priority);
                // UpdateOnePass sets the plate's m_onePass to 3, read back through GetList.
                db.UpdateOnePass(list.Item1, plate, 3);
                Assert.Equal(3, db.GetList(list.Item1).m_list[plate].m_onePass);
                Db.Sql($"DELETE FROM {list.Item2} WHERE plate=@p0", plate);
            }

            string company = Db.Unique("C");
            Db.Sql("INSERT INTO companies (name, capacity) VALUES (@p0, 12)", company);
            // GetCompanies maps each company name to its capacity.
            Assert.Equal(12, db.GetCompanies().m_list[company]);
            Db.Sql("DELETE FROM companies WHERE name=@p0", company);
        }

        [Fact]
        public void CheckDatabaseRegistersAServer_WhoseNewSettingsAreReadAndReported()
        {
            IRPCService db = Db.Connect();
            string hw = Db.Unique("HW");
            // Registers a server for the hardware token. The returned id names its settings{id}
            // and log{id} tables, both created empty.
            int id = db.CheckDatabase(1, 1, hw, "mac", Ip);
            Assert.True(id > 0);
            Assert.Equal(0, Db.Count("settings" + id));
            Assert.Equal(0, Db.Count("log" + id));
            // For index 1, m_from is -1 while no settings exist, and after WriteNewSettings it
            // equals the m_lastTicks GetSettings reports.
            Assert.Equal(-1, db.GetRealTimeTicks(hw, "mac", Ip).m_from[1]);

            db.WriteNewSettings("<settings/>", 1, hw);
            GetSettingsMsg settings = db.GetSettings(1, hw, "mac", Ip);
            Assert.Equal("<settings/>", settings.m_settings);
            Assert.Equal(settings.m_lastTicks, db.GetRealTimeTicks(hw, "mac", Ip).m_from[1]);
            Forget(db, hw, id);
        }

        [Fact]
        public void ServerWritesItsLogAndVersion()
        {
            IRPCService db = Db.Connect();
            string hw = Db.Unique("HW"), text = Db.Unique("log");
            int id = db.CheckDatabase(1, 1, hw, "mac", Ip);
            // WriteLog takes the server id as text and adds a row with the unique text to log{id}.
            db.WriteLog(text, id.ToString(), DateTime.Now.Ticks, 1, "12.00.00 01.01.2024");
            Assert.Equal(1, Db.Count($"log{id} WHERE log=@p0", text));
            db.UpdateVersionOfSPZserver(hw, "1.2.3");
            Assert.Equal("1.2.3", db.GetVersionOfSPZserver(hw));
            Forget(db, hw, id);
        }

        static void Forget(IRPCService db, string hw, int id)
        {
            // Two statements in one call; the DROP without IF EXISTS errors if either per-server
            // table is missing.
            Db.Sql($"DELETE FROM servers WHERE hwToken=@p0; DROP TABLE settings{id}, log{id}", hw);
        }

        [Fact]
        public void UserIsCreatedCheckedGivenANewPasswordAndDeleted()
        {
            IRPCService db = Db.Connect();
            // Passwords travel as GetHash values, so the hash of b fails CheckUser until
            // ChangeUserPass stores it.
            string user = Db.Unique("u"), pass = ServerCommon.GetHash("a"), newPass = ServerCommon.GetHash("b");
            // CreateUser returns 0 on success; the flags and the gate G1 come back in the rights
            // CheckUser gives.
            Assert.Equal(0, db.CreateUser(user, (int)UserRole.eBasicUser, pass, true, false, true, false, true, "G1", false, "C1"));
            UserPermissions rights = db.CheckUser(user, pass);
            Assert.Equal(user, rights.m_userName);
            Assert.Equal((int)UserRole.eBasicUser, rights.m_userRole);
            Assert.True(rights.m_bEdit && rights.m_bGates && !rights.m_bPopup);
            Assert.Equal("G1", rights.m_Gate);
            // A wrong password gives rights with an empty user name rather than null.
            Assert.Equal("", db.CheckUser(user, newPass).m_userName);

            db.ChangeUserPass(user, newPass);
            Assert.Equal(user, db.CheckUser(user, newPass).m_userName);
            int id = (int)Db.Sql("SELECT id FROM users WHERE userName=@p0", user).Rows[0][0];
            // DeleteUser takes both name and id and returns 0 on success; after it the user no
            // longer checks.
            Assert.Equal(0, db.DeleteUser(user, id));
            Assert.Equal("", db.CheckUser(user, newPass).m_userName);
        }

        static byte[] Jpeg()
        {
            // A blank 16×16 bitmap encoded as JPEG gives small but valid image bytes.
            using (var bitmap = new Bitmap(16, 16))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        static string TempDir()
        {
            // Each call makes a new directory under the test's base directory, so tests never see
            // each other's image folders.
            return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", Db.Unique("spz"))).FullName;
        }

        [Fact]
        public void SavedImagesAreFoundAgain()
        {
            Connection connection = Db.Connect();
            // SetImageDirectory belongs to Connection, not IRPCService, so images are sent to a
            // fresh directory before the interface is used.
            connection.SetImageDirectory(TempDir());
            IRPCService db = connection;
            var shot = new ImageInfoMsg { ticks = DateTime.Now.Ticks, id = Db.Unique("G"), imgArray = Jpeg() };
            db.SaveImage(shot);
            // A second image with the same ticks and id is flagged bSecond; GetImages returns it
            // as img2 beside the first as img1.
            db.SaveImage(new ImageInfoMsg { ticks = shot.ticks, id = shot.id, imgArray = Jpeg(), bSecond = true });
            Assert.NotNull(db.GetImage(shot).imgArray);
            ImagesInfoMsg both = db.GetImages(shot);
            Assert.NotNull(both.img1.imgArray);
            Assert.NotNull(both.img2.imgArray);
        }

        [Fact]
        public void OldPassesMoveToTheMirror_OldImageFoldersAreDeleted()
        {
            IRPCService db = Db.Connect();
            string plate = Db.Unique("M"), gate = Db.Unique("G");
            // The pass is stamped years in the past, so it is older than the age given to
            // MoveToMirror below.
            db.WriteInput(new DateTime(2000, 6, 1).Ticks, new PlateInfo { m_plate = plate }, "in", 0, "", "", "", gate, true, 0);
            int id = Id(plate);
            // The age in days runs from a day after the pass up to today, so the pass falls past
            // it and must move from carresults and carswithoutoutput to carresults_mirror.
            db.MoveToMirror((DateTime.Today - new DateTime(2001, 1, 1)).Days, 0);
            Assert.Equal(0, Db.Count("carresults WHERE id=@p0", id));
            Assert.Equal(0, Db.Count("carswithoutoutput WHERE id=@p0", id));
            Assert.Equal(1, Db.Count("carresults_mirror WHERE id=@p0 AND plate=@p1", id, plate));
            Db.Sql("DELETE FROM carresults_mirror WHERE id=@p0", id);
            Db.ForgetGates(gate);

            string dir = TempDir();
            // Image folders are named year_month_day; this one is far older than the 30 days given
            // to DeleteImages, while today's folder must stay.
            string old = Directory.CreateDirectory(Path.Combine(dir, "2000_01_01")).FullName;
            string today = Directory.CreateDirectory(Path.Combine(dir, DateTime.Today.ToString("yyyy_MM_dd"))).FullName;
            db.DeleteImages(30, dir);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(today));
        }

        [Fact]
        public void UpdateFileIsPastedAndDownloadedInParts()
        {
            IRPCService db = Db.Connect();
            // Deleting the part file first makes the two pastes below build the file from nothing.
            File.Delete(Path.Combine("update", "spzserver_update.exe.tmp"));
            var data = new byte[10000];
            new Random().NextBytes(data);
            // Parts travel as base64 text with their byte length: 8192 then 1808 bytes, 10000 in
            // all, the total CheckSumAndInstall is given.
            Assert.True(db.PastePartOfUpdateFile(Convert.ToBase64String(data, 0, 8192), 8192, "spzserver_update.exe"));
            Assert.True(db.PastePartOfUpdateFile(Convert.ToBase64String(data, 8192, 1808), 1808, "spzserver_update.exe"));
            string hw = Db.Unique("HW");
            int id = db.CheckDatabase(1, 1, hw, "mac", Ip);
            Assert.True(db.CheckSumAndInstall(data.Length, id));
            // Installing leaves the registered server the settings text selfupdate under index 9.
            Assert.Equal("selfupdate", db.GetSettings(9, hw, "mac", Ip).m_settings);
            Forget(db, hw, id);

            // The file comes back as 2 parts, and parts 0 and 1 joined give the exact bytes
            // pasted.
            Assert.Equal(2, db.GetCountofSizeSPZupdateFile());
            byte[] back = Convert.FromBase64String(db.DownloadPartOfSpzserverUpdate(0))
                .Concat(Convert.FromBase64String(db.DownloadPartOfSpzserverUpdate(1))).ToArray();
            Assert.Equal(data, back);
        }

        [Fact]
        public void CustomParamGoesToTheGatesLastPass()
        {
            IRPCService db = Db.Connect();
            string gate = Db.Unique("G"), first = Db.Unique("A"), last = Db.Unique("B");
            long ticks = DateTime.Now.Ticks;
            // Refused passes, so that no car stays counted as parked.
            db.WriteInput(ticks, new PlateInfo { m_plate = first }, "in", 0, "", "", "", gate, false, 0);
            db.WriteInput(ticks + TimeSpan.TicksPerSecond, new PlateInfo { m_plate = last }, "in", 0, "", "", "", gate, false, 0);
            // The value v must land in customp2 of the gate's newer pass only, the one written a
            // second later.
            db.SaveCustomParam("v", gate, 2, 1, true);
            Assert.Equal(1, Db.Count("carresults WHERE plate=@p0 AND customp2='v'", last));
            Assert.Equal(0, Db.Count("carresults WHERE plate=@p0 AND customp2='v'", first));
            Db.ForgetGates(gate);
        }

        // The contracts the services send each other keep their values through protobuf.
        [Fact]
        public void APlateForLaterKeepsItsValuesThroughProtobuf()
        {
            var stream = new MemoryStream();
            // Each field has a distinct value, so a dropped or swapped protobuf member shows in
            // the tuple compare.
            ProtoBuf.Serializer.Serialize(stream, new PlateInfoAfter { m_after = 5, m_ticks = 42, m_id = "S1,B10", m_plate = "BA123CD" });
            stream.Position = 0;
            PlateInfoAfter got = ProtoBuf.Serializer.Deserialize<PlateInfoAfter>(stream);
            Assert.Equal((5, 42L, "S1,B10", "BA123CD"), (got.m_after, got.m_ticks, got.m_id, got.m_plate));
        }

        [Fact]
        public void UnreachableServerGivesEmptyMessages()
        {
            Connection connection = Db.Connect();
            // A host name under .invalid never resolves, so every call below fails without
            // reaching a database.
            connection.ChangeServer("no-such-host.invalid");
            IRPCService db = new RPCMiddleLayer(connection);
            Assert.False(db.GetSettings(1, "", "", "").bRet);
            Assert.False(db.GetList(1).bRet);
            Assert.False(db.GetWaitingOrders().bRet);
            Assert.False(db.GetTableAsDataset("whiteList").bRet);
            // CheckDatabase reports failure as -1 rather than through a message with bRet false.
            Assert.Equal(-1, db.CheckDatabase(1, 1, "hw", "mac", Ip));

            // Init reads the server from the registry, so it runs in a child with a registry of its own.
            string dir = TempDir(), script = Path.Combine(dir, "init.csx");
            // The script writes the server value under Settings.m_rootMain in the child's
            // registry, then prints what Init returns, which must be False.
            File.WriteAllText(script, "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"" + Settings.m_rootMain
                + "\").SetValue(\"server\", \"no-such-host.invalid\");\nprint(new SPZCommons.RPCMiddleLayer(new SPZCommons.Connection()).Init());\n");
            var start = new ProcessStartInfo("csharp", $"-r:\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SPZCommons.dll")}\" \"{script}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_REGISTRY_PATH points Mono's registry emulation at the temp directory, so the
            // child's write goes there.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir;
            using (Process child = Process.Start(start))
                Assert.Equal("False", child.StandardOutput.ReadToEnd().Trim());
        }
    }
}
