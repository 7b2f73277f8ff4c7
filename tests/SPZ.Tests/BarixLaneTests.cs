using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SPZCommons;
using SPZServerSerivce;
using Xunit;

namespace SPZ.Tests
{
    // Jobs 4, 5, 10, 12, 13 and 15: a Barix lane as MainThread builds it (Init, which also reads the lists,
    // then the build step with a licence of the test's own), with the Barix module and camera stand-ins
    // and MariaDB. The camera serves a plate the test draws.
    sealed class BarixLane : IDisposable
    {
        public readonly StandIn Module, Camera;
        public readonly MainThread Main = new MainThread();
        public readonly Connection Db = SPZ.Tests.Db.Connect();
        public readonly string[] Gates = Enumerable.Range(0, 4).Select(i => SPZ.Tests.Db.Unique("G")).ToArray();
        readonly string m_image = Path.GetTempFileName();

        // kind is "barix" (relay polling: the lane connects to the module) or "tcp" as a TCP server (the
        // module connects to the lane); inputs gets the gates' ids and gives the device's <input>s.
        public BarixLane(string kind, Func<string[], string> inputs, Func<string[], string> pairings = null, string folder = "")
        {
            int camera = MainThreadTests.FreePort(), port = MainThreadTests.FreePort();
            bool server = kind == "tcp";
            Draw("");
            Camera = new StandIn("IpCamera", camera + " " + m_image);
            if (!server)
            {
                Module = new StandIn("BarixModule", "0");
                port = int.Parse(Module.WaitFor("listening").Split(':').Last());
            }
            var settings = new RecognitionSetting();
            RecognitionSetting.GetSettings($"<settings><inputs><{kind} id=\"0\" activated=\"1\" ip=\"127.0.0.1\" port=\"{port}\" isTCPServer=\"{(server ? 1 : 0)}\">"
                + inputs(Gates) + $"</{kind}><folder>{folder}</folder></inputs><cameras><camera><name>cam</name><ip>127.0.0.1:{camera}</ip></camera></cameras>"
                + $"<pairings>{pairings?.Invoke(Gates)}</pairings></settings>", settings);
            Assert.Equal(0, Main.Init());
            Main.Build(settings, (int)ESPZLicenseType.eBasic, 10);
            if (server)
                Module = new StandIn("BarixModule", "--connect 127.0.0.1 " + port);
            // A lane that connects to the module does so on its first heartbeat tick (10 s).
            Assert.NotNull(Module.WaitFor("connected", 25000));
        }

        /// <summary>What the camera (or the file given) shows from now on: the plate in black on white, as PNG (JPEG's blur now
        /// and then makes Tesseract, behind both engines' stand-ins, see a character twice).</summary>
        public void Draw(string plate, string file = null)
        {
            using (var bmp = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 72, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.DrawString(plate, font, Brushes.Black, new Rectangle(80, 180, 480, 110), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                bmp.Save(file ?? m_image, ImageFormat.Png);
            }
        }

        /// <summary>The car with this plate at input N (1-4): the module reports its statechange.</summary>
        public void Arrive(int input, string plate)
        {
            Draw(plate);
            Module.Send(input.ToString());
        }

        public DataTable Rows(string plate)
        {
            return SPZ.Tests.Db.Sql("SELECT * FROM carresults LEFT JOIN waitingcars USING(id) WHERE plate=@p0", plate);
        }

        public int Count(string line)
        {
            return Module.Lines.Count(l => l == "received: " + line);
        }

        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        /// <summary>Plates both engines were seen to read right, twice each, as Draw draws them: Tesseract, behind
        /// their stand-ins, misreads a few characters next to some others, the same way every time.</summary>
        static readonly string[] s_plates = { "NY327LR", "AL334UY", "VK334VY", "XX237RR", "KV737PA", "AE377HT", "VP343YB",
            "TK447RL", "PK437EL", "AY227UR", "ML427AA", "NT773PA", "ER732RV", "EC333EX", "VU343MC", "EP742AE", "PL277NA",
            "YL732HY", "XV332PX", "XK723VL", "NM777KN", "XL444MU", "YB247EH", "RB274MU", "XN272RY", "LM732EB", "LL223YY",
            "YE472VN", "LT374YU", "AB232LK", "EY423LY", "RR242LY", "RC327EB", "AK372BV", "MX447MY", "AA273PC", "KK247AT" };
        static int s_next = -1;

        /// <summary>A new plate for every call.</summary>
        public static string Plate()
        {
            return s_plates[Interlocked.Increment(ref s_next) % s_plates.Length];
        }

        public void Dispose()
        {
            Main.Stop();
            Module.Dispose();
            Camera.Dispose();
            File.Delete(m_image);
            SPZ.Tests.Db.ForgetGates(Gates);
        }
    }

    // A relay-polling lane: an entry (engine 0, relay 1 or the priority relay 2, 3 s, a TCP output),
    // an exit, and two entries on engine 1: one of its own, one whose pass times out (dt2 0).
    public class BarixRelayLaneTests : IClassFixture<BarixRelayLaneTests.Lane>
    {
        public sealed class Lane : IDisposable
        {
            internal readonly BarixLane L;
            internal readonly int TcpPort = MainThreadTests.FreePort();
            internal readonly string Black = BarixLane.Plate(), White = BarixLane.Plate();

            public Lane()
            {
                // The lists are read by Init.
                Db.Sql("INSERT INTO blackList (plate, name) VALUES (@p0, 'Bad'); INSERT INTO whiteList (plate, name, priority) VALUES (@p1, 'Boss', 1)", Black, White);
                L = new BarixLane("barix", g => Input(0, g[0], 1, 0, "<output>1</output><outputPriority>2</outputPriority><BXHoldIntputTime>3</BXHoldIntputTime>"
                        + $"<secCamera>cam</secCamera><tcpPort>{TcpPort}</tcpPort><tcpFormat>;PLATE;|;LIST;|;NAME;|;TIME;|;IMAGE;</tcpFormat>")
                    + Input(1, g[1], 2, 0, "<output>3</output>", ESPZOutputRestriction.eInsideOnly)
                    + Input(2, g[2], 1, 1, "<output>4</output><engineSettings engineType=\"1\"><engineName>cpd</engineName><dt2>5000</dt2></engineSettings>")
                    + Input(3, g[3], 1, 1, "<output>4</output><engineSettings engineType=\"1\"><dt2>0</dt2></engineSettings>"));
            }

            static string Input(int slot, string gate, int type, int engine, string more, ESPZOutputRestriction pass = ESPZOutputRestriction.eNoRestriction)
            {
                return $"<input id=\"{slot}\"><id>{gate}</id><type>{type}</type><engine>{engine}</engine><camera>cam</camera><passSettings>{(int)pass}</passSettings>{more}</input>";
            }

            public void Dispose()
            {
                L.Dispose();
                Db.Sql("DELETE FROM blackList WHERE plate=@p0; DELETE FROM whiteList WHERE plate=@p1", Black, White);
            }
        }

        readonly Lane m_lane;
        readonly BarixLane L;

        public BarixRelayLaneTests(Lane lane)
        {
            m_lane = lane;
            L = lane.L;
        }

        [Fact]
        public void EntryIsAPassWithImagesMessageAndRelay_ThenTheExitClosesIt()
        {
            string plate = BarixLane.Plate();
            using (var client = new TcpClient("127.0.0.1", m_lane.TcpPort))
            {
                int setios = L.Count("setio,1,30");
                L.Arrive(1, plate);

                byte[] message = Read(client.GetStream(), plate.Length + 30);
                client.GetStream().Write(Encoding.ASCII.GetBytes("ACK"), 0, 3);
                string text = Encoding.UTF8.GetString(message);
                Assert.StartsWith(plate + "|0||" + DateTime.Now.ToString("yyyy-MM-dd"), text);
                Assert.True(BarixLane.Until(() => Connection.m_ResponseFromTcpAcquired.Contains($"<{L.Gates[0]}>ACK</{L.Gates[0]}>")));
                Assert.True(BarixLane.Until(() => L.Count("setio,1,30") == setios + 1));

                DataRow row = L.Rows(plate).Rows[0];
                Assert.Equal(L.Gates[0], row["inputGate"]);
                string day = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pics", new DateTime((long)row["ticksInput"]).ToString("yyyy_MM_dd"));
                Assert.True(File.Exists(Path.Combine(day, (string)row["i1"])));
                Assert.True(File.Exists(Path.Combine(day, Path.GetFileNameWithoutExtension((string)row["i1"]) + "_s.jpg")));
            }

            L.Arrive(2, plate);
            Assert.True(BarixLane.Until(() => L.Rows(plate).Rows[0]["outputGate"].Equals(L.Gates[1])));
            Assert.True(BarixLane.Until(() => L.Count("setio,3,10") == 1));
        }

        [Fact]
        public void BlacklistedIsRefusedWithItsReason_WhitelistedWithPriorityGetsThePriorityRelay()
        {
            int setios = L.Count("setio,1,30");
            L.Arrive(1, m_lane.Black);
            Assert.True(BarixLane.Until(() => L.Rows(m_lane.Black).Rows.Count == 1));
            Assert.Equal((int)ESPZNotAllowed.eInBlacklist, L.Rows(m_lane.Black).Rows[0]["typNotAllowed"]);

            L.Arrive(1, m_lane.White);
            Assert.True(BarixLane.Until(() => L.Count("setio,2,30") == 1));
            Assert.Equal("Boss", L.Rows(m_lane.White).Rows[0]["name"]);
            Assert.Equal(setios, L.Count("setio,1,30"));
        }

        [Fact]
        public void Engine1ReadsThePlate_AndFallsBackToEngine0WhenItsPassFindsNothing()
        {
            string own = BarixLane.Plate(), fallback = BarixLane.Plate();
            L.Arrive(3, own);
            Assert.True(BarixLane.Until(() => L.Rows(own).Rows.Count == 1));
            Assert.Equal("cpd", L.Rows(own).Rows[0]["country"]);

            L.Arrive(4, fallback);
            Assert.True(BarixLane.Until(() => L.Rows(fallback).Rows.Count == 1));
            // Engine 0 (the fallback) names the country it read for: one its default settings enable.
            Assert.Contains((string)L.Rows(fallback).Rows[0]["country"], new LprSettings().Countries.Values);
        }

        static byte[] Read(NetworkStream stream, int atLeast)
        {
            stream.ReadTimeout = 20000;
            var data = new List<byte>();
            var buffer = new byte[65536];
            while (data.Count < atLeast || stream.DataAvailable)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0)
                    break;
                data.AddRange(buffer.Take(n));
            }
            return data.ToArray();
        }
    }

    // Job 10's Pair on its own: after the first gate's signal (eIgnoreAfterSignal) the pair ignores the
    // opposite gate for the "after" timeout, given in seconds, and shows it again once that has passed.
    public class PairTests
    {
        [Fact]
        public void AfterTheSignalTheOppositeGateIsIgnoredForTheAfterTimeout()
        {
            var pair = new Pair(new PairingInfo { m_firstGate = "A", m_secondGate = "B", m_signalGate1 = "S",
                m_ignoreMode = ESPZPairingModes.eIgnoreAfterSignal, m_timeout = 600, m_timeoutAfter = 60 });
            DateTime t = DateTime.Now;
            Assert.True(pair.ProcessNewPlate("A", new PlateInfo(), t));
            Assert.False(pair.ProcessNewPlate("S", null, t.AddSeconds(1)));
            Assert.False(pair.ProcessNewPlate("B", new PlateInfo(), t.AddSeconds(10)));
            Assert.True(pair.ProcessNewPlate("B", new PlateInfo(), t.AddSeconds(62)));
        }
    }

    // A TCP-message lane that serves its port (the module connects to it): input 0 reads a plate when a
    // message holds its text, input 1 is a custom trigger (signal); one pairing joins them and ignores
    // the plate input's repeats until the signal (eIgnoreUntilSignalBoth).
    public class BarixTcpLaneTests : IDisposable
    {
        readonly BarixLane L = new BarixLane("tcp",
            g => $"<input id=\"0\"><id>{g[0]}</id><type>1</type><engine>0</engine><camera>cam</camera><passSettings>0</passSettings><output>1</output>"
                + $"<tcpID>CAR{g[0]}</tcpID><tcpFormat>;PLATE;|;LIST;</tcpFormat></input><input id=\"1\"><id>{g[1]}</id><type>3</type><tcpID>SIG{g[1]}</tcpID></input>",
            g => $"<pair><firstGate>{g[0]}</firstGate><signalGate>{g[1]}</signalGate><ignoreMode>{(int)ESPZPairingModes.eIgnoreUntilSignalBoth}</ignoreMode><timeout>600</timeout></pair>");

        [Fact]
        public void AMessageHoldingTheInputsTextTriggersIt_AndTheReplyGoesBackToTheModule()
        {
            string plate = BarixLane.Plate();
            L.Draw(plate);
            L.Module.Send($"car {"CAR" + L.Gates[0]} here");
            Assert.NotNull(L.Module.WaitFor($"received: {plate}|0", 20000));
            Assert.Equal(L.Gates[0], L.Rows(plate).Rows[0]["inputGate"]);
        }

        [Fact]
        public void ThePairingIgnoresARepeatInsideItsTimeout_UntilItsSignal()
        {
            string plate = BarixLane.Plate(), car = "CAR" + L.Gates[0];
            L.Draw(plate);
            L.Module.Send(car);
            Assert.NotNull(L.Module.WaitFor($"received: {plate}|0", 20000));
            // One message: the repeat, then the signal (the inputs are handled in their order); the
            // camera's answer tells that the repeat was taken.
            int shots = L.Camera.Lines.Length;
            L.Module.Send(car + " SIG" + L.Gates[1]);
            Assert.True(BarixLane.Until(() => L.Camera.Lines.Length > shots));
            L.Module.Send(car);
            Assert.True(BarixLane.Until(() => L.Count($"{plate}|0") == 2));
            Assert.Equal(2, L.Rows(plate).Rows.Count);
        }

        public void Dispose()
        {
            L.Dispose();
        }
    }

    // Jobs 5 and 15 below the lane: the TCP server's list of connected modules, and the TCP message's format.
    public class BarixServerAndMessageTests
    {
        [Fact]
        public void AMessageReachesEveryModule_WhileOthersConnect()
        {
            int port = MainThreadTests.FreePort(), early = 50, sends = 300;
            var server = new BarixComunication(true);
            server.Connect("", port);
            var clients = new List<TcpClient>();
            try
            {
                Assert.True(BarixLane.Until(() => { try { clients.Add(new TcpClient("127.0.0.1", port)); return true; } catch (SocketException) { return false; } }));
                for (int i = 0; i < early; i++)
                    clients.Add(new TcpClient("127.0.0.1", port));
                Thread.Sleep(1000);
                var late = new List<TcpClient>();
                var connecting = new Thread(() => { for (int i = 0; i < sends; i++) late.Add(new TcpClient("127.0.0.1", port)); });
                connecting.Start();
                for (int i = 0; i < sends; i++)
                    server.SendMsg(new[] { (byte)'x' });
                connecting.Join();
                clients.AddRange(late);
                // The last module connected before: every message reached it.
                Assert.True(BarixLane.Until(() => clients[early].Available == sends, 5));
            }
            finally
            {
                server.Disconect();
                clients.ForEach(c => c.Close());
            }
        }

        [Fact]
        public void BothImageTokensBecomeTheirImagesBytes()
        {
            byte[] jpeg;
            using (Bitmap bmp = LprEngineTests.Draw(new Rectangle(10, 10, 100, 30), "X"))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            var input = new BarixInput();
            input.SetTCPServer(-1, "A;IMAGE;B;2IMAGE;C");
            byte[] message = input.SendTCP(new PlateInfo { m_plate = "X", m_byteImg = jpeg, m_byteSecImg = jpeg }, "", new DriverInfo(), DateTime.Now, ESPZInputType.eInput);
            string text = Encoding.ASCII.GetString(message);
            Assert.DoesNotContain("IMAGE;", text);
            Assert.Equal(new byte[] { (byte)'A', 0xFF, 0xD8 }, message.Take(3));
        }
    }
}
