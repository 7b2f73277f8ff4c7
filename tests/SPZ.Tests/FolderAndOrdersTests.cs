using System;
using System.Data;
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
    // Jobs 7 and 9: the folder of images and the waiting orders, as MainThread polls them for a
    // relay-polling lane (engine 0, relay 1 for 2 s) it builds behind the test's licence.
    [Collection("native engine")]
    public class FolderAndOrdersTests : IClassFixture<FolderAndOrdersTests.Lane>
    {
        public sealed class Lane : IDisposable
        {
            internal readonly StandIn Module, Camera;
            internal readonly MainThread Main = new MainThread();
            public readonly Connection Db = SPZ.Tests.Db.Connect();
            public readonly string Gate = SPZ.Tests.Db.Unique("G"), Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), SPZ.Tests.Db.Unique("folder"))).FullName;

            public Lane()
            {
                string jpeg = Path.Combine(Folder, "camera.jpeg"), camera = FreePort();
                Draw("", jpeg);
                Camera = new StandIn("IpCamera", camera + " " + jpeg);
                Module = new StandIn("BarixModule", "0");
                string port = Module.WaitFor("listening").Split(':').Last();
                var settings = new RecognitionSetting();
                RecognitionSetting.GetSettings($"<settings><inputs><barix id=\"1\" activated=\"1\" ip=\"127.0.0.1\" port=\"{port}\"><input id=\"2\"><id>{Gate}</id>"
                    + $"<type>1</type><engine>0</engine><camera>cam</camera><passSettings>0</passSettings><output>1</output><BXHoldIntputTime>2</BXHoldIntputTime></input></barix><folder>{Folder}</folder></inputs>"
                    + $"<cameras><camera><name>cam</name><ip>127.0.0.1:{camera}</ip></camera></cameras></settings>", settings);
                Assert.Equal(0, Main.Init());
                Main.Build(settings, (int)ESPZLicenseType.eBasic, 10);
                // The lane connects to the module on its first heartbeat tick.
                Assert.NotNull(Module.WaitFor("connected", 25000));
            }

            static string FreePort()
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port.ToString();
            }

            public static void Draw(string plate, string file)
            {
                var bmp = new Bitmap(600, 250, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                using (var font = new Font(FontFamily.GenericSansSerif, 60, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.Gray);
                    g.FillRectangle(Brushes.White, 60, 70, 480, 110);
                    g.DrawString(plate, font, Brushes.Black, new RectangleF(60, 70, 480, 110), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
                bmp.Save(file, ImageFormat.Jpeg);
                bmp.Dispose();
            }

            public DataTable Passes()
            {
                return Db.GetTableAsDatasetCustom($"SELECT * FROM carresults WHERE inputGate='{Gate}' ORDER BY id").GetDatatable();
            }

            public int Setios()
            {
                return Module.Lines.Count(l => l == "received: setio,1,20");
            }

            public void Dispose()
            {
                Main.Stop();
                Module.Dispose();
                Camera.Dispose();
                Directory.Delete(Folder, true);
                Db.CustomExecuteNonQuery($"DELETE c, t, o, e FROM carresults c LEFT JOIN carstoday t USING(id) LEFT JOIN carswithoutoutput o USING(id) "
                    + $"LEFT JOIN carsemergency e USING(id) WHERE c.inputGate='{Gate}'; DELETE FROM waitingcarsall WHERE gate='{Gate}'; DELETE FROM waitingOrders WHERE gateID='{Gate}'");
            }
        }

        readonly Lane L;

        public FolderAndOrdersTests(Lane lane)
        {
            L = lane;
        }

        static bool Until(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        [Fact]
        public void ImageInTheFolderIsAPassOfItsInputAndASetio_OneForAnUnknownInputStays()
        {
            string unknown = Path.Combine(L.Folder, SPZ.Tests.Db.Unique("U") + "_10_00_00_00.jpg"), image = Path.Combine(L.Folder, L.Gate + "_10_00_00_00.jpg");
            Lane.Draw("BA123CD", unknown);
            int setios = L.Setios(), passes = L.Passes().Rows.Count;
            Lane.Draw("BA123CD", image + ".tmp");
            File.Move(image + ".tmp", image);

            Assert.True(Until(() => !File.Exists(image) && L.Setios() == setios + 1));
            Assert.Equal("BA123CD", L.Passes().Rows[passes]["plate"]);
            Assert.True(File.Exists(unknown));
        }

        [Fact]
        public void WaitingOrderPulsesTheRelayAndIsDeleted_OneForAGateNotBuiltStays_AnEmergencyOneWritesItsPass()
        {
            string other = SPZ.Tests.Db.Unique("N");
            int setios = L.Setios(), passes = L.Passes().Rows.Count;
            L.Db.WriteWaitingOrder(DateTime.Now.Ticks, other, 0);
            try
            {
                L.Db.WriteWaitingOrder(DateTime.Now.Ticks, L.Gate, 0);
                Assert.True(Until(() => !L.Db.GetWaitingOrders().m_list.ContainsKey(L.Gate) && L.Setios() == setios + 1));
                Assert.Equal(passes, L.Passes().Rows.Count);
                Assert.True(L.Db.GetWaitingOrders().m_list.ContainsKey(other));

                L.Db.WriteWaitingOrder(DateTime.Now.Ticks, L.Gate, 1);
                Assert.True(Until(() => L.Passes().Rows.Count == passes + 1 && L.Setios() == setios + 2));
                DataRow row = L.Passes().Rows[passes];
                Assert.Equal(ServerCommon.EmergPlate, row["plate"]);
                string day = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pics", new DateTime((long)row["ticksInput"]).ToString("yyyy_MM_dd"));
                Assert.True(Until(() => File.Exists(Path.Combine(day, (string)row["i1"]))));
            }
            finally
            {
                L.Db.DeleteWaitingOrder(other);
            }
        }
    }
}
