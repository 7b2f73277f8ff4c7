using System.Diagnostics;
using System.IO;

namespace SPZ.Tests
{
    /// <summary>Makes a short media file with ffmpeg from one of its generated sources (lavfi).</summary>
    static class TestMedia
    {
        public static string Make(string source, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), "spz_" + System.Guid.NewGuid().ToString("N") + extension);
            var psi = new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i " + source + " \"" + path + "\"") { UseShellExecute = false };
            using (Process p = Process.Start(psi))
                p.WaitForExit();
            return path;
        }
    }
}
