using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using ZALVINIA.LprEngine;

namespace SPZ.Tests
{
    [CollectionDefinition("native engine", DisableParallelization = true)]
    public class NativeEngineCollection
    {
    }

    // Job 12: 004 over the native engine (the stand-in of stubs/talvotor), called as RecognZalviniaLpr calls it.
    [Collection("native engine")]
    public class LprEngineTests
    {
        // The engine library 004 loads; it counts the handles alive in this process.
        [DllImport("native/x64/TalvoTor_native.dll")]
        static extern uint TALVOTOR_liveHandles_get();

        [Fact]
        public void AnalyzeReadsADrawnPlate_NothingOnABlankImage_AndAReleasedProcessorLeavesNoHandle()
        {
            using (ITalvoTor lpr = TalvoTor.Setup())
            {
                lpr.set_productKey(Guid.NewGuid().ToByteArray());
                uint last = lpr.numSupportedCountries - 1;
                for (uint k = 0; k < last; k++)
                    lpr.set_countryWeight(k, 0.0f);
                lpr.set_countryWeight(last, 1.0f);
                lpr.realizeCountryWeights();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                uint handles = TALVOTOR_liveHandles_get();

                using (IProcessor proc = lpr.createProcessor())
                {
                    var plate = new Rectangle(60, 70, 480, 110);
                    Candidate best = proc.analyze(Draw(plate, "BA123CD"), 120).OrderByDescending(c => c.confidence).First();
                    Assert.Equal("BA123CD", best.text);
                    Assert.Equal(lpr.get_countryCode(last), best.country);
                    Assert.All(best.elements, e => Assert.True(plate.Contains(e.bbox), e.bbox + " outside the plate"));

                    Assert.Empty(proc.analyze(Draw(plate, ""), 120));
                }
                Assert.Equal(handles, TALVOTOR_liveHandles_get());
            }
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
