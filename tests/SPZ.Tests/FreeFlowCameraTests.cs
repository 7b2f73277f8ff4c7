using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Job 6 and 14's stream camera: FreeFlowCamera plays the camera's stream address through the
    // nVLC stand-in into frames of the camera's resolution.
    public class FreeFlowCameraTests
    {
        static Camera StreamCamera(string streamPath)
        {
            var cam = new Camera { m_name = "ffc-test", m_resX = 200, m_resY = 150 };
            cam.SetStreamPath(streamPath);
            return cam;
        }

        /// <summary>
        /// The picture's size once it is no more the 1024x1024 blank, else the last one's (null while
        /// a restart holds the player).
        /// </summary>
        static Size? WaitForFrame(FreeFlowCamera cam, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            Size? size = null;
            do
            {
                byte[] picture = cam.GetPicture();
                if (picture != null)
                {
                    using (Image img = Image.FromStream(new MemoryStream(picture)))
                        size = img.Size;
                    if (size.Value.Width != 1024)
                        break;
                }
                Thread.Sleep(100);
            } while (DateTime.Now < end);
            return size;
        }

        [Fact]
        public void InitPlaysTheStreamIntoPicturesOfTheCameraResolution_ARestartFindingItPlayingKeepsTheWatchdog_AndStopStopsIt()
        {
            string video = TestMedia.Make("testsrc=size=320x240:rate=25:duration=10", ".mp4");
            var cam = new FreeFlowCamera(StreamCamera(video));
            try
            {
                cam.Init();
                Assert.True(cam.m_player.IsPlaying);
                Assert.Equal(new Size(200, 150), WaitForFrame(cam, 5000));

                // A tick stops the watchdog, then its Restart finds the stream up again.
                var timer = (System.Timers.Timer)typeof(FreeFlowCamera).GetField("m_playingCheckTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cam);
                timer.Stop();
                typeof(FreeFlowCamera).GetMethod("Restart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cam, null);
                Assert.True(timer.Enabled);

                cam.Stop();
                Assert.False(cam.m_player.IsPlaying);
                Thread.Sleep(2500); // past the watchdog's period: it must not start it again
                Assert.False(cam.m_player.IsPlaying);
            }
            finally
            {
                cam.Stop();
                File.Delete(video);
            }
        }

        [Fact]
        public void WhereNothingPlaysGetPictureGivesTheBlank_AndTheWatchdogTriesAgain()
        {
            string made = TestMedia.Make("testsrc=size=320x240:rate=25:duration=10", ".mp4");
            string video = made + ".later.mp4";
            var cam = new FreeFlowCamera(StreamCamera(video));
            try
            {
                cam.Init();
                Assert.False(cam.m_player.IsPlaying);
                Assert.Equal(new Size(1024, 1024), WaitForFrame(cam, 0));

                // Moved in whole before the watchdog's next look (2 s).
                File.Move(made, video);
                Assert.Equal(new Size(200, 150), WaitForFrame(cam, 8000));
            }
            finally
            {
                cam.Stop();
                File.Delete(made);
                File.Delete(video);
            }
        }

        [Fact]
        public void WithoutAStreamPathTheWatchdogRestartsAFreshPlayer_WhichPlaysOnceThePathIsGiven()
        {
            string video = TestMedia.Make("testsrc=size=320x240:rate=25:duration=10", ".mp4");
            var cam = new FreeFlowCamera(StreamCamera(""));
            try
            {
                cam.Init();
                Assert.False(cam.m_player.IsPlaying);

                // Given before the watchdog's next look (2 s), which then restarts the player.
                cam.SetStreamPath(video);
                Assert.Equal(new Size(200, 150), WaitForFrame(cam, 8000));
            }
            finally
            {
                cam.Stop();
                File.Delete(video);
            }
        }
    }
}
