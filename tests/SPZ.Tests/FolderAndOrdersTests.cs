/*
 * Drives one running BarixLane, shared by both tests through an xunit class fixture, whose
 * settings define two plate inputs on one device. It watches what MainThread does with an image
 * file dropped into the watched folder and with rows in the waiting-orders table. Each effect is
 * observed by counting the lane's "setio,1,20" relay lines and by polling the database or the
 * folder with BarixLane.Until. Lane owns the temporary folder and the second input's id, and
 * removes both when the fixture is disposed.
 */
using System;
using System.Data;
using System.IO;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Jobs 7 and 9: the folder of images and the waiting orders as MainThread polls them, for the
    // entry in slot 2 of a relay-polling lane (engine 0, relay 1 for 2 s) and the one in slot 3, whose
    // id is slot 2's with "_B" after it.
    public class FolderAndOrdersTests : IClassFixture<FolderAndOrdersTests.Lane>
    {
        public sealed class Lane : IDisposable
        {
            /// <summary>
            /// A unique temporary folder per fixture, handed to the lane as the folder to watch for
            /// images.
            /// </summary>
            internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Db.Unique("folder"))).FullName;
            internal readonly BarixLane L;

            public Lane()
            {
                // g[2] is the gate id the lane assigned to slot 2; slot 3's id is that id with
                // "_B" added, so an image named for slot 3 also begins with slot 2's id.
                L = new BarixLane("barix", g => $"<input id=\"2\"><id>{g[2]}</id><type>1</type><engine>0</engine><camera>cam</camera><passSettings>0</passSettings>"
                    + "<output>1</output><BXHoldIntputTime>2</BXHoldIntputTime></input>"
                    + $"<input id=\"3\"><id>{g[2]}_B</id><type>1</type><engine>0</engine><camera>cam</camera><passSettings>0</passSettings>"
                    + "<output>1</output><BXHoldIntputTime>2</BXHoldIntputTime></input>", folder: Folder);
            }

            public void Dispose()
            {
                L.Dispose();
                // The _B id is not one of L.Gates, so it is forgotten here, beside the lane's own
                // disposal.
                Db.ForgetGates(L.Gates[2] + "_B");
                Directory.Delete(Folder, true);
            }
        }

        readonly BarixLane L;
        readonly string m_folder, m_gate;

        public FolderAndOrdersTests(Lane lane)
        {
            L = lane.L;
            m_folder = lane.Folder;
            m_gate = L.Gates[2];
        }

        [Fact]
        public void ImageInTheFolderIsAPassOfTheLongestInputItBeginsWithAndASetio_OneForAnUnknownInputStays()
        {
            string plate = BarixLane.Plate(), unknown = Path.Combine(m_folder, Db.Unique("U") + "_10_00_00_00.jpg"), image = Path.Combine(m_folder, m_gate + "_B_10_00_00_00.jpg");
            L.Draw(plate, unknown);
            // A baseline count, because the lane is shared and the other test may already have
            // pulsed the relay.
            int setios = L.Count("setio,1,20");
            // Written whole under another name, as a drop into the folder should be.
            L.Draw(plate, image + ".part");
            File.Move(image + ".part", image);

            // The image name begins with both ids; the pass must land on the longer _B input, the
            // file must be consumed, and the relay must pulse once more.
            Assert.True(BarixLane.Until(() => !File.Exists(image) && L.Count("setio,1,20") == setios + 1));
            Assert.Equal(m_gate + "_B", L.Rows(plate).Rows[0]["inputGate"]);
            Assert.True(File.Exists(unknown));
        }

        [Fact]
        public void WaitingOrderPulsesTheRelayAndIsDeleted_OneForAGateNotBuiltStays_AnEmergencyOneWritesItsPass()
        {
            string other = Db.Unique("N");
            int setios = L.Count("setio,1,20");
            // An order for a gate the lane does not build; it must stay, and finally deletes it so
            // it cannot reach other runs.
            L.Db.WriteWaitingOrder(DateTime.Now.Ticks, other, 0);
            try
            {
                L.Db.WriteWaitingOrder(DateTime.Now.Ticks, m_gate, 0);
                Assert.True(BarixLane.Until(() => !L.Db.GetWaitingOrders().m_list.ContainsKey(m_gate) && L.Count("setio,1,20") == setios + 1));
                Assert.True(L.Db.GetWaitingOrders().m_list.ContainsKey(other));

                // The last argument 1 makes an emergency order: besides the pulse, a carresults
                // row with ServerCommon.EmergPlate is expected.
                L.Db.WriteWaitingOrder(DateTime.Now.Ticks, m_gate, 1);
                Func<DataTable> emergency = () => Db.Sql("SELECT * FROM carresults WHERE inputGate=@p0 AND plate=@p1", m_gate, ServerCommon.EmergPlate);
                Assert.True(BarixLane.Until(() => emergency().Rows.Count == 1 && L.Count("setio,1,20") == setios + 2));
                DataRow row = emergency().Rows[0];
                // The image is expected under pics in the base directory, in a folder named for
                // the pass's day taken from ticksInput, under the file name held in column i1.
                string day = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pics", new DateTime((long)row["ticksInput"]).ToString("yyyy_MM_dd"));
                Assert.True(BarixLane.Until(() => File.Exists(Path.Combine(day, (string)row["i1"]))));
            }
            finally
            {
                L.Db.DeleteWaitingOrder(other);
            }
        }
    }
}
