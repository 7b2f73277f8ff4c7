using System;
using System.Collections.Generic;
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
    // Job 8 (a Dahua ITC lane, <dahuaitc>) and its waiting orders (job 9), as MainThread builds the
    // lane behind a licence of the test's own: the camera stand-in pushes plate reads, the relay board
    // is a Barix device of the same settings.
    public class DahuaLaneTests
    {
        sealed class Lane : IDisposable
        {
            public readonly StandIn Camera, Board;
            public readonly MainThread Main = new MainThread();
            /// <summary>
            /// Passes counts rows by this gate, so each lane needs a gate name no other test writes
            /// to.
            /// </summary>
            public readonly string Gate = Db.Unique("D");
            readonly string m_jpeg = Path.GetTempFileName();
            readonly Connection m_db = Db.Connect();

            public Lane()
            {
                int camera = MainThreadTests.FreePort(), board = MainThreadTests.FreePort();
                Camera = new StandIn("DahuaItc", camera + " admin secret");
                Board = new StandIn("BarixModule", board.ToString());
                Camera.WaitFor("listening");
                Board.WaitFor("listening");
                using (var bitmap = new Bitmap(64, 32))
                    bitmap.Save(m_jpeg, ImageFormat.Jpeg);
                var settings = new RecognitionSetting();
                RecognitionSetting.GetSettings("<settings><inputs>"
                    + $"<barix id=\"0\" activated=\"1\" ip=\"127.0.0.1\" port=\"{board}\"/>"
                    + $"<dahuaitc id=\"0\" activated=\"1\"><input><type>1</type><id>{Gate}</id><engine>0</engine>"
                    + "<camera>itc</camera><cameraOut>itc</cameraOut><output>1</output><outputCH>1</outputCH><outputId>127.0.0.1</outputId>"
                    + "<passSettings>0</passSettings><samePlateAfter>60</samePlateAfter><BXHoldIntputTime>1</BXHoldIntputTime><RecEx>XX</RecEx>"
                    + "</input></dahuaitc></inputs><cameras><camera><name>itc</name>"
                    + $"<ip>127.0.0.1:{camera}</ip><user>admin</user><password>secret</password></camera></cameras></settings>", settings);
                Main.m_connection = new RPCMiddleLayer(m_db);
                Main.Build(settings, (int)ESPZLicenseType.eBasic, 10);
                // The board's communicator connects on its first heartbeat tick (10 s).
                Board.WaitFor("connected", 20000);
            }

            public void Read(string plate)
            {
                Camera.Send($"plate {plate} {m_jpeg}");
            }

            public long Passes(string plate)
            {
                return Db.Count("carresults WHERE inputGate=@p0 AND plate=@p1", Gate, plate);
            }

            public void Dispose()
            {
                Main.Stop();
                Camera.Dispose();
                Board.Dispose();
                File.Delete(m_jpeg);
                Db.ForgetGates(Gate);
            }
        }

        static int Count(StandIn standIn, string text)
        {
            // Counts every logged line that contains the text, so a command sent twice counts 2
            // and fails OpenedOnce.
            return standIn.Lines.Count(l => l.Contains(text));
        }

        static bool Until(Func<bool> condition)
        {
            // Polls every 100 ms for up to 15 s and returns false on timeout, so a failing check
            // costs the full 15 s.
            for (DateTime end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        // The gate opened once: a setio on the board (relay 1 for 1 s), the camera's relay 1 on, then off.
        static bool OpenedOnce(Lane lane)
        {
            // Requiring counts of exactly one also fails a read that opens the gate twice, not
            // only one that never opens it.
            return Until(() => Count(lane.Board, "setio,1,10") == 1 && Count(lane.Camera, "relay 1 on") == 1 && Count(lane.Camera, "relay 1 off") == 1);
        }

        [Fact]
        public void CameraReadBecomesAPassAndOpensTheGate_OnceInsideSamePlateAfter_RecExMakesItExcept()
        {
            using (var lane = new Lane())
            {
                lane.Read("BA123CD");
                Assert.True(Until(() => lane.Passes("BA123CD") == 1));
                Assert.True(OpenedOnce(lane));

                // The repeated BA123CD falls inside samePlateAfter and must add no pass, while
                // XX123AB is stored under the plate EXCEPT.
                lane.Read("BA123CD");
                lane.Read("XX123AB");
                Assert.True(Until(() => lane.Passes("EXCEPT") == 1));
                Assert.Equal(1, lane.Passes("BA123CD"));
            }
        }

        [Fact]
        public void WaitingOrderOpensTheGate()
        {
            using (var lane = new Lane())
            {
                // A waiting order for this lane's gate, written straight to the database, must
                // open the gate once with no plate read at all.
                Db.Connect().WriteWaitingOrder(DateTime.Now.Ticks, lane.Gate, 0);
                Assert.True(OpenedOnce(lane));
            }
        }

        // The old lane stays compiled: its second settings load must leave the relay board it
        // shares with other inputs connected.
        [Fact]
        public void OldLaneReloadKeepsTheSharedBoardConnected()
        {
            int port = MainThreadTests.FreePort();
            using (var board = new StandIn("BarixModule", port.ToString()))
            {
                board.WaitFor("listening");
                // This one BarixComunication stands for the board other inputs share. It reaches
                // OnNewSettings by ref, through a dictionary keyed by the IP that m_outputBarixID
                // names.
                var shared = new BarixComunication(false);
                shared.Connect("127.0.0.1", port);
                var boards = new Dictionary<string, BarixComunication> { { "127.0.0.1", shared } };
                var info = new ITCinfo { m_id = 0 };
                info.m_input.m_type = ESPZInputType.eInput;
                info.m_input.m_version = ESPZEngineVersion.eZALVINIALpr;
                info.m_input.m_id = Db.Unique("O");
                info.m_input.m_outputBarixID = "127.0.0.1";
                var lane = new DahuaCamera_inpOLD();
                // Two loads reproduce a settings reload; the shared board must still connect and
                // take commands after the second.
                for (int load = 0; load < 2; load++)
                    lane.OnNewSettings(info, new Dictionary<string, Camera>(), (int)ESPZLicenseType.eBasic,
                        new Dictionary<string, Pair>(), new Dictionary<string, BarixIndex>(), ref boards);
                try
                {
                    // The heartbeat's tick (every 10 s, on the busy thread pool) connects a wanted board; driven here at once.
                    new Thread(() => shared.OnTimer(null, null)) { IsBackground = true }.Start();
                    Assert.NotNull(board.WaitFor("connected:", 5000));
                    // SendData(1, 1) must reach the board as setio,1,10, the command OpenedOnce
                    // looks for when a lane opens its gate.
                    Assert.True(shared.SendData(1, 1));
                    Assert.NotNull(board.WaitFor("setio,1,10"));
                }
                finally
                {
                    // DeleteInputs runs even when an assertion fails, so the lane's inputs do not
                    // outlive the test.
                    lane.DeleteInputs();
                }
            }
        }
    }
}
