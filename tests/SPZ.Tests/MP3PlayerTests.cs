using System.Diagnostics;
using System.IO;
using System.Threading;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Job 19: MP3Player's queue plays its sounds one after the other through the nVLC stand-in.
    public class MP3PlayerTests
    {
        [Fact]
        public void QueuedSoundsPlayOneAfterTheOther_AndAMissingOrUndecodableFileIsSkipped()
        {
            string first = TestMedia.Make("sine=frequency=440:duration=1", ".mp3");
            string second = TestMedia.Make("sine=frequency=880:duration=1", ".mp3");
            string broken = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mp3");
            File.WriteAllText(broken, "not a sound");
            try
            {
                var player = new MP3Player();
                player.AddToQueue(first);
                player.AddToQueue(first + ".missing");
                player.AddToQueue(broken);
                player.AddToQueue(second);

                // Dispose returns once the queue has been played: each sound to its end (its
                // MediaEnded), one after the other.
                var clock = Stopwatch.StartNew();
                var disposing = new Thread(player.Dispose) { IsBackground = true };
                disposing.Start();
                Assert.True(disposing.Join(8000));
                Assert.True(clock.ElapsedMilliseconds >= 1800, clock.ElapsedMilliseconds + " ms");
            }
            finally
            {
                File.Delete(first);
                File.Delete(second);
                File.Delete(broken);
            }
        }
    }
}
