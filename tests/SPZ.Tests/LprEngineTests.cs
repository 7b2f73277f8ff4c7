using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.CSharp;
using SPZCommons;
using SPZServerSerivce;
using Xunit;

namespace SPZ.Tests
{
    [CollectionDefinition("native engine", DisableParallelization = true)]
    public class NativeEngineCollection
    {
    }

    // Job 12: the ZALVINIA engine as a lane builds it (RecognZalviniaLpr on the default LprSettings),
    // over 004 and the native engine (the stand-in of stubs/talvotor).
    [Collection("native engine")]
    public class LprEngineTests
    {
        [Fact]
        public void DefaultSettingsReadADrawnPlate_NothingOnABlankImage()
        {
            var engine = new RecognZalviniaLpr(new LprSettings());
            var plate = new Rectangle(60, 70, 480, 110);
            var read = new PlateInfo { m_byteImg = RecognZalviniaLpr.ImageToByte(Draw(plate, "BA123CD")) };
            Assert.True(engine.RecognPlate(ref read));
            Assert.Equal("BA123CD", read.m_plate);

            var blank = new PlateInfo { m_byteImg = RecognZalviniaLpr.ImageToByte(Draw(plate, "")) };
            Assert.False(engine.RecognPlate(ref blank));
        }

        // An engine whose native library is missing fails in its constructor; its finalizer must not
        // then take the process down. A tiny program runs 004 from a folder without native\.
        [Fact]
        public void FailedSetupLeavesTheProcessAliveAfterFinalizing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lprsetup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string engine = typeof(ZALVINIA.LprEngine.ITalvoTor).Assembly.Location;
            foreach (string f in new[] { engine, engine + ".config", Path.Combine(Path.GetDirectoryName(engine), "libwinapi.so") })
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            var parameters = new CompilerParameters(new[] { engine, "System.Drawing.dll" }, Path.Combine(dir, "Lpr.exe")) { GenerateExecutable = true };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "class P { static void Main() { try { new ZALVINIA.LprEngine.COM.TalvoTor(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); } " +
                "System.GC.Collect(); System.GC.WaitForPendingFinalizers(); } }");
            Assert.Empty(built.Errors);

            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Lpr.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                Assert.Contains("TalvoTor_native.dll not found", output);
                Assert.Equal(0, p.ExitCode);
            }
            Directory.Delete(dir, true);
        }

        // A grey scene with a white plate and dark characters, 24 bpp as RecognZalviniaLpr hands it on.
        internal static Bitmap Draw(Rectangle plate, string text)
        {
            var bmp = new Bitmap(600, 250, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 60, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.Gray);
                g.FillRectangle(Brushes.White, plate);
                var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(text, font, Brushes.Black, plate, centred);
            }
            return bmp;
        }
    }
}
