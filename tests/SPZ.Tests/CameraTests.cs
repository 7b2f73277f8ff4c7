using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Issue 4: the lane camera's still image over HTTP, from the IP camera stand-in.
    public class CameraTests
    {
        static Camera StartCamera(out StandIn standIn, out byte[] jpeg, string password)
        {
            // A unique temp name keeps parallel tests from sharing one image file.
            string file = Path.Combine(Path.GetTempPath(), "ipcamera_" + System.Guid.NewGuid().ToString("N") + ".jpg");
            using (var bmp = new Bitmap(64, 48))
                bmp.Save(file, ImageFormat.Jpeg);
            jpeg = File.ReadAllBytes(file);
            int port = MainThreadTests.FreePort();
            standIn = new StandIn("IpCamera", port + " \"" + file + "\" cam secret");
            Assert.NotNull(standIn.WaitFor("listening"));
            var info = new CameraInfo { m_IP = "127.0.0.1:" + port, m_picturePath = "snapshot.jpg", m_user = "cam", m_password = password, m_timeout = 3000 };
            return new Camera(info);
        }

        static void AssertNullWithinTheTimeout(Camera camera)
        {
            var watch = Stopwatch.StartNew();
            Assert.Null(camera.GetPicture());
            // The null must come from the refused answer, not from waiting out the whole timeout.
            Assert.True(watch.ElapsedMilliseconds < camera.GetTimeout());
        }

        [Fact]
        public void GetPictureAndGetPictureImgReturnTheCamerasImage()
        {
            Camera camera = StartCamera(out StandIn standIn, out byte[] jpeg, "secret");
            using (standIn)
            {
                Assert.Equal(jpeg, camera.GetPicture());
                using (Image img = camera.GetPictureImg())
                    Assert.Equal(64, img.Width);
                Assert.NotNull(standIn.WaitFor("GET /snapshot.jpg 200 with credentials"));
            }
        }

        [Fact]
        public void AWrongPasswordAndNoListenerGiveNullWithinTheTimeout()
        {
            Camera camera = StartCamera(out StandIn standIn, out byte[] jpeg, "wrong");
            using (standIn)
            {
                AssertNullWithinTheTimeout(camera);
                Assert.NotNull(standIn.WaitFor("401 with credentials"));
                camera.m_IP = "127.0.0.1:" + MainThreadTests.FreePort();
                AssertNullWithinTheTimeout(camera);
            }
        }
    }
}
