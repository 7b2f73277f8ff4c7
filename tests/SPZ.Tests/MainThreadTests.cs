/*
 * Runs MainThread against the database's global input settings and checks what Init, Build,
 * CheckLicense, OnNewSettings and Stop leave in m_folderToBarixIndex, m_barixs, m_cameras and
 * m_pairs, as well as the static list lookups. WithInputSettings writes the settings for one test
 * and afterwards restores or deletes the previous global row. Listens probes the configured TCP
 * port, because the device listens on its own thread. The last test starts the built service as
 * child processes under Mono with a private registry path, checks the -server switch through a
 * csharp script, then reads the service's log for the retry message and the stop line after
 * SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SPZCommons;
using SPZServerSerivce;
using Xunit;

namespace SPZ.Tests
{
    // Job 1 (the service's MainThread), job 3 (reload and licence check) and the build step behind the
    // licence. Under Mono no licence verifies (no WMI), so Init builds only what needs none.
    public class MainThreadTests
    {
        // One TCP-message device serving its port, with a signal input and a plate input (engine 0).
        static string Inputs(int port, string signal, string plate)
        {
            // Type 3 is the signal input and type 1 a plate input with engine 0; the tests expect
            // only the signal input to be built without a licence.
            return $"<settings><inputs><tcp id=\"0\" activated=\"1\" isTCPServer=\"1\" port=\"{port}\">"
                + $"<input id=\"0\"><type>3</type><id>{signal}</id></input>"
                + $"<input id=\"1\"><type>1</type><id>{plate}</id><engine>0</engine></input></tcp></inputs></settings>";
        }

        static RecognitionSetting Parse(string xml)
        {
            var settings = new RecognitionSetting();
            // GetSettings fills the given object; its success flag is not checked here.
            RecognitionSetting.GetSettings(xml, settings);
            return settings;
        }

        internal static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port; it is released at once, so the device
            // can bind it later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The device's listener starts on a thread of its own, so this waits a while for the state expected.
        static bool Listens(int port, bool expected = true)
        {
            // Probes up to 31 times, 100 ms apart (about 3 s), and returns the last state seen
            // even if it never matched, so callers assert on the result.
            for (int i = 0; ; i++, Thread.Sleep(100))
            {
                bool listens;
                try
                {
                    // A connect that succeeds means the port is listening; the client is closed
                    // straight away.
                    using (new TcpClient("127.0.0.1", port))
                        listens = true;
                }
                catch (SocketException)
                {
                    listens = false;
                }
                if (listens == expected || i == 30)
                    return listens;
            }
        }

        // The input settings are the global row (type 1): the hardware token is empty under Mono.
        static void WithInputSettings(string xml, Action test)
        {
            Connection db = Db.Connect();
            // Reads the current global row first so it can be put back; when bRet is false there
            // was none, and the row is deleted instead.
            GetSettingsMsg before = db.GetSettings(1, "", "", "");
            db.WriteNewSettings(xml, 1, "");
            try
            {
                test();
            }
            finally
            {
                if (before.bRet)
                    db.WriteNewSettings(before.m_settings, 1, "");
                else
                    db.CustomExecuteNonQuery("DELETE FROM settings WHERE type=1");
            }
        }

        [Fact]
        public void InitBuildsWhatNeedsNoLicence_LogsToItsFolder_AndStopTearsItDown()
        {
            int port = FreePort();
            string signal = Db.Unique("S"), plate = Db.Unique("P"), marker = Db.Unique("LOG");
            WithInputSettings(Inputs(port, signal, plate), () =>
            {
                var main = new MainThread();
                // Init returns 0 on success; with no licence verifying, only the signal input ends
                // up in the index.
                Assert.Equal(0, main.Init());
                try
                {
                    Assert.True(Listens(port));
                    Assert.Equal(new[] { signal }, main.m_folderToBarixIndex.Keys.ToArray());

                    // Logs an exception carrying a unique marker, waits briefly for the logger to
                    // write, then looks for the marker in every file of LogDirectory.
                    Logger.Log(new Exception(marker));
                    Thread.Sleep(500);
                    Assert.Contains(Directory.GetFiles(MainThread.LogDirectory), f => File.ReadAllText(f).Contains(marker));
                }
                finally
                {
                    main.Stop();
                }
                // A second Stop after the one in finally must not throw; after it the port stops
                // listening, the index is empty and every device slot is null.
                main.Stop();
                Assert.False(Listens(port, false));
                Assert.Empty(main.m_folderToBarixIndex);
                Assert.All(main.m_barixs, kind => Assert.All(kind, Assert.Null));
            });
        }

        [Fact]
        public void ReloadAndLicenceCheckRebuild()
        {
            int port = FreePort();
            string signal = Db.Unique("S"), plate = Db.Unique("P"), signal2 = Db.Unique("S");
            WithInputSettings(Inputs(port, signal, plate), () =>
            {
                var main = new MainThread();
                Assert.Equal(0, main.Init());
                try
                {
                    // The test's licence builds the plate input; the database's licence does not verify.
                    main.Build(Parse(Inputs(port, signal, plate)), (int)ESPZLicenseType.eBasic, 10);
                    Assert.Contains(plate, main.m_folderToBarixIndex.Keys);
                    // CheckLicense goes back to the database's licence, which does not verify, so
                    // the plate input is dropped again.
                    main.CheckLicense();
                    Assert.Equal(new[] { signal }, main.m_folderToBarixIndex.Keys.ToArray());

                    // New settings with another signal id; OnNewSettings rebuilds from the
                    // database, and the port must listen again afterwards.
                    Db.Connect().WriteNewSettings(Inputs(port, signal2, plate), 1, "");
                    main.OnNewSettings();
                    Assert.Equal(new[] { signal2 }, main.m_folderToBarixIndex.Keys.ToArray());
                    Assert.True(Listens(port));
                }
                finally
                {
                    main.Stop();
                }
            });
        }

        [Fact]
        public void BuildStepBuildsDevicesCamerasAndSharedPairsBehindTheLicence()
        {
            string a = Db.Unique("A"), b = Db.Unique("B"), s = Db.Unique("S"), off = Db.Unique("O");
            // One active barix device with a plate and a signal input, an inactive barix device,
            // an active TCP device with a type 2 input, camera cam, and a pair of a and b
            // signalled by s.
            RecognitionSetting settings = Parse("<settings><inputs>"
                + $"<barix id=\"2\" activated=\"1\"><input id=\"0\"><type>1</type><id>{a}</id><engine>0</engine><camera>cam</camera></input>"
                + $"<input id=\"1\"><type>3</type><id>{s}</id></input></barix>"
                + $"<barix id=\"3\" activated=\"0\"><input id=\"0\"><type>1</type><id>{off}</id><engine>0</engine></input></barix>"
                + $"<tcp id=\"0\" activated=\"1\"><input id=\"2\"><type>2</type><id>{b}</id><engine>0</engine></input></tcp>"
                + "</inputs><cameras><camera><name>cam</name></camera></cameras>"
                + $"<pairings><pair><firstGate>{a}</firstGate><secondGate>{b}</secondGate><signalGate>{s}</signalGate></pair></pairings></settings>");
            var main = new MainThread();
            try
            {
                main.Build(settings, (int)ESPZLicenseType.eBasic, 10);
                // m_barixs is indexed first by device kind (0 for barix, 1 for TCP, as these
                // asserts show) and then by device id; inactive device 3 is not built.
                Assert.NotNull(main.m_barixs[0][2]);
                Assert.Null(main.m_barixs[0][3]);
                Assert.NotNull(main.m_barixs[1][0]);
                Assert.Equal("cam", main.m_cameras["cam"].GetName());
                // All three gates of the pair map to one shared pairing object.
                Assert.Same(main.m_pairs[a], main.m_pairs[b]);
                Assert.Same(main.m_pairs[a], main.m_pairs[s]);
                Assert.Equal(new[] { a, b, s }.OrderBy(k => k), main.m_folderToBarixIndex.Keys.OrderBy(k => k));
                BarixIndex index = main.m_folderToBarixIndex[b];
                // For b this is TCP device 0, input slot 2, and type 2 as given in its <type>.
                Assert.Equal(new[] { 0, 2, 2 }, new[] { index.m_barixIndex, index.m_inputIndex, index.m_inputType });

                // With no licence, only the signal input remains.
                main.Build(settings, (int)ESPZLicenseType.eNoLicense, 10);
                Assert.Equal(new[] { s }, main.m_folderToBarixIndex.Keys.ToArray());

                // One input's worth of licence: the first device's plate input takes it.
                main.Build(settings, (int)ESPZLicenseType.eBasic, 1);
                // With a count of 1, plate input a on the barix device is built and b is not,
                // while s needs no licence.
                Assert.Equal(new[] { a, s }.OrderBy(k => k), main.m_folderToBarixIndex.Keys.OrderBy(k => k));
            }
            finally
            {
                main.Stop();
            }
        }

        [Fact]
        public void IsInListReadsTheListsInit_Loaded_AndIsEngineAllowedNeedsALicence()
        {
            string black = Db.Unique("B"), white = Db.Unique("W"), dated = Db.Unique("D");
            // white has a daily 08:00–09:00 window; dated has the same window plus a start date
            // long past.
            Db.Sql("INSERT INTO blackList (plate, name) VALUES (@p0, 'Bad'); INSERT INTO whiteList (plate, name, fromTime, toTime) VALUES (@p1, 'Jan', '08:00', '09:00');"
                + " INSERT INTO whiteList (plate, name, fromDate, fromTime, toTime) VALUES (@p2, 'Eva', '2000-01-01', '08:00', '09:00')", black, white, dated);
            try
            {
                var main = new MainThread();
                // Init loads the lists; IsInList is then called statically after Stop, so the
                // loaded lists are expected to outlive the stopped thread.
                Assert.Equal(0, main.Init());
                main.Stop();

                var driver = new DriverInfo();
                DateTime today = DateTime.Today;
                Assert.Equal(ESPZInList.eInBlacklist, MainThread.IsInList(black, ref driver, today.AddHours(12)));
                Assert.Equal("Bad", driver.m_name);
                driver = new DriverInfo();
                // The lookup ignores case: the lower-cased plate still matches and fills the
                // driver's name.
                Assert.Equal(ESPZInList.eInWhitelist, MainThread.IsInList(white.ToLower(), ref driver, today.AddHours(8.5)));
                Assert.Equal("Jan", driver.m_name);
                // At 10:00, outside the daily window, the whitelisted plate is not in the list.
                Assert.Equal(ESPZInList.eNotInList, MainThread.IsInList(white, ref driver, today.AddHours(10)));
                Assert.Equal(ESPZInList.eNotInList, MainThread.IsInList(Db.Unique("U"), ref driver, today.AddHours(8.5)));
                // A date range's days keep the daily window too.
                Assert.Equal(ESPZInList.eInWhitelist, MainThread.IsInList(dated, ref driver, today.AddHours(8.5)));
                Assert.Equal(ESPZInList.eNotInList, MainThread.IsInList(dated, ref driver, today.AddHours(10)));

                // An engine is allowed only with a licence and a valid engine version.
                Assert.True(MainThread.IsEngineAllowed((int)ESPZLicenseType.eBasic, (int)ESPZEngineVersion.eParking));
                Assert.False(MainThread.IsEngineAllowed((int)ESPZLicenseType.eNoLicense, (int)ESPZEngineVersion.eZALVINIALpr));
                Assert.False(MainThread.IsEngineAllowed((int)ESPZLicenseType.ePro, (int)ESPZEngineVersion.eError));
            }
            finally
            {
                Db.Sql("DELETE FROM blackList WHERE plate=@p0; DELETE FROM whiteList WHERE plate IN (@p1, @p2)", black, white, dated);
            }
        }

        static Process Start(string file, string args, string dir, string registry)
        {
            // Output is redirected and drained by an empty handler so the child cannot block on a
            // full pipe. MONO_REGISTRY_PATH points Mono's registry emulation at the test folder,
            // and MONO_IOMAP=all makes paths lenient about case and separators.
            var start = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        // The service's log file, written since then, that holds the text.
        static string LogSince(DateTime since, string text, int timeoutMs)
        {
            // The built service writes its logs to a logs folder beside its executable, in files
            // ending L.txt.
            string logs = Path.Combine(StandIn.Root, "SPZServerSerivce", "bin", "Debug", "net48", "logs");
            for (DateTime end = DateTime.Now.AddMilliseconds(timeoutMs); DateTime.Now < end; Thread.Sleep(200))
            {
                if (!Directory.Exists(logs))
                    continue;
                // Only files written since the given time are read, so logs from earlier runs
                // cannot match.
                string log = Directory.GetFiles(logs, "*L.txt").Where(f => File.GetLastWriteTime(f) >= since).Select(File.ReadAllText).FirstOrDefault(l => l.Contains(text));
                if (log != null)
                    return log;
            }
            return null;
        }

        // Job 2 and job 1 as the program runs: -server writes mainServer, and the service under
        // mono-service, pointed at it, retries while it cannot be reached and stops on SIGTERM. The
        // children get a registry of their own, holding the local database's values as run.sh writes them.
        [Fact]
        public void ServerSwitchPointsTheServiceAtTheMainServer_ItRetriesUntilSigterm()
        {
            string dir = Path.Combine(StandIn.Root, "SPZServerSerivce", "bin", "Debug", "net48");
            string registry = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Db.Unique("registry"))).FullName;
            // A unique host under .invalid, a reserved name that never resolves, so the service
            // cannot reach its database.
            string host = Db.Unique("host").ToLower() + ".invalid";
            // -server writes the host into the test registry as the main server and exits.
            Start("mono", "SPZServerService.exe -server " + host, dir, registry).WaitForExit();
            // The csharp child, run with the same registry, first writes the local database's
            // values under m_rootMain and then prints GetServerAddress(1), which must be the host.
            string script = "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"" + SPZCommons.Settings.m_rootMain + "\");";
            foreach (string name in new[] { "server", "database", "user", "password" })
            {
                string value = "";
                SPZCommons.Settings.GetValue(name, ref value, "", 2);
                script += $"k.SetValue(\"{name}\", \"{value}\");";
            }
            var check = new ProcessStartInfo("csharp", $"-r:SPZCommons.dll -e '{script} print(SPZCommons.Settings.GetServerAddress(1));'")
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true
            };
            check.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process child = Process.Start(check))
                Assert.Equal(host, child.StandardOutput.ReadToEnd().Trim());

            // One second back, so coarse file write times still count as after the start.
            DateTime since = DateTime.Now.AddSeconds(-1);
            // --no-daemon keeps mono-service in the foreground so this Process is the service, and
            // -l puts its lock file in the test's registry folder.
            using (Process service = Start("mono-service", $"--no-daemon -l:{registry}/lock SPZServerService.exe", dir, registry))
            {
                Assert.NotNull(LogSince(since, "the database on " + host + " cannot be reached, retrying", 30000));
                // SIGTERM is sent with kill, and the service must then exit within 15 s.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(15000));
            }
            // The log that mentions the host must also hold the line written on stop.
            Assert.Contains("MainThread: stopped", LogSince(since, host, 5000));
            Directory.Delete(registry, true);
        }
    }
}
