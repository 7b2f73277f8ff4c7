using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using SPZCommons;
using SPZServerSerivce;
using Xunit;

namespace SPZ.Tests
{
    // Jobs 6 and 14: a serial speed-sensor lane (<COM>) as MainThread builds it (Init, then the build step
    // with a licence of the test's own), with the speed-sensor and Barix module stand-ins, the stream camera
    // (FreeFlowCamera playing a video of a plate), the free-flow engine reading its frame, and MariaDB. The lane's port N is both its serial port
    // "COM"+N (the sensor's pty, linked in the working folder) and the module's TCP port.
    public class SerialLaneTests
    {
        // The lane's slots 0, 1, ... are the gates given, all on the stream camera.
        static RecognitionSetting Lane(int port, string tcpID, string video, params string[] gates)
        {
            var settings = new RecognitionSetting();
            RecognitionSetting.GetSettings($"<settings><inputs><COM id=\"0\" activated=\"1\" ip=\"127.0.0.1\" port=\"{port}\">"
                + string.Concat(gates.Select((gate, slot) => $"<input id=\"{slot}\"><id>{gate}</id><type>1</type><engine>2</engine><camera>cam</camera><output>1</output>"
                + $"<engineSettings engineType=\"2\"><engineName>ff</engineName><dt2>5000</dt2></engineSettings>"
                + $"<passSettings>{(int)ESPZOutputRestriction.eNoRestriction}</passSettings><tcpID>{tcpID}</tcpID></input>")) + "</COM></inputs>"
                + $"<cameras><camera><name>cam</name><stream>{video}</stream><res>600x250</res></camera></cameras></settings>", settings);
            return settings;
        }

        [Fact]
        public void ASpeedSequenceIsOnePassWithItsPeakSpeedAndARelayPulse_UnframedTextNothing_OnTwoSlotsStillOnePass()
        {
            Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("libptyserial"), "run.sh test preloads stubs/ptyserial");
            string gate = Db.Unique("C"), first = Db.Unique("C"), last = Db.Unique("C"), jpeg = Path.GetTempFileName(), video = jpeg + ".mp4";
            using (Bitmap bmp = LprEngineTests.Draw(new Rectangle(60, 70, 480, 110), "BA123CD"))
                bmp.Save(jpeg, ImageFormat.Jpeg);
            Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -loop 1 -i {jpeg} -t 300 -r 5 -pix_fmt yuv420p {video}") { UseShellExecute = false }).WaitForExit();
            Func<string, DataTable> rows = g => Db.Sql("SELECT plate, speed, country FROM carresults WHERE inputGate=@p0", g);
            var main = new MainThread();
            using (var module = new StandIn("BarixModule", "0"))
            {
                int port = int.Parse(module.WaitFor("listening").Split(':').Last());
                // The sensor frames each reading as "+<reading>\r", the input's tcpID "+<speed><r>".
                using (var sensor = new StandIn("SpeedSensor", $"\"{Path.Combine(Environment.CurrentDirectory, "COM" + port)}\" + \"<r>\""))
                {
                    Assert.NotNull(sensor.WaitFor("ready"));
                    try
                    {
                        Assert.Equal(0, main.Init());
                        main.Build(Lane(port, "+&lt;speed&gt;&lt;r&gt;", video, gate), (int)ESPZLicenseType.eBasic, 10);
                        // The lane connects to the module on its first heartbeat tick (10 s).
                        Assert.NotNull(module.WaitFor("connected", 25000));
                        // The first reading after a build ends the sequence before it (none here), which
                        // queued no slot, so it processes nothing.
                        Send(sensor, "42", "61", "57", "000");
                        Assert.NotNull(module.WaitFor("received: setio,1,10", 20000));
                        Thread.Sleep(1000);
                        DataRow pass = rows(gate).Rows.Cast<DataRow>().Single();
                        Assert.Equal("61", pass["speed"]);
                        Assert.Equal("BA123CD", pass["plate"]);
                        // The free-flow engine's own read: its name is the plate's country.
                        Assert.Equal("ff", pass["country"]);

                        main.Build(Lane(port, "S&lt;speed&gt;E", video, gate), (int)ESPZLicenseType.eBasic, 10);
                        Send(sensor, "42", "61", "57", "000");
                        Thread.Sleep(3000);
                        Assert.Equal(1, rows(gate).Rows.Count);

                        // Two slots: each sequence is one pass, at the slot whose camera took its picture (the last).
                        main.Build(Lane(port, "+&lt;speed&gt;&lt;r&gt;", video, first, last), (int)ESPZLicenseType.eBasic, 10);
                        Send(sensor, "42", "61", "57", "000", "42", "58", "000");
                        Assert.True(BarixLane.Until(() => rows(last).Rows.Count == 2, 40));
                        Assert.Equal(new[] { "58", "61" }, rows(last).Rows.Cast<DataRow>().Select(r => (string)r["speed"]).OrderBy(v => v));
                        Assert.Equal(0, rows(first).Rows.Count);
                    }
                    finally
                    {
                        main.Stop();
                        Db.ForgetGates(gate, first, last);
                        File.Delete(jpeg);
                        File.Delete(video);
                    }
                }
            }
        }

        [Fact]
        public void APortThatIsNotThereWhenOpened_IsOpenedByTheWatchdogOnceItIs()
        {
            int port = MainThreadTests.FreePort();
            var com = new COMComunication(port);
            com.StartKeyEndValue["+"] = "\r";
            var read = new ManualResetEvent(false);
            com.OnReceived += (s, e) => read.Set();
            try
            {
                Assert.False(com.Connect("", port));
                using (var sensor = new StandIn("SpeedSensor", $"\"{Path.Combine(Environment.CurrentDirectory, "COM" + port)}\" + \"<r>\""))
                {
                    Assert.NotNull(sensor.WaitFor("ready"));
                    // The watchdog looks every 5 s.
                    Assert.True(BarixLane.Until(() => com.MySerialPort.IsOpen, 15));
                    Send(sensor, "42");
                    Assert.True(read.WaitOne(5000));
                }
            }
            finally
            {
                com.m_timer.Stop();
                com.Disconect();
            }
        }

        // One reading at a time, as a sensor sends them: each is read on its own.
        static void Send(StandIn sensor, params string[] readings)
        {
            foreach (string reading in readings)
            {
                sensor.Send(reading);
                Thread.Sleep(300);
            }
        }
    }
}
