using System;
using System.Drawing;
using System.Drawing.Imaging;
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
