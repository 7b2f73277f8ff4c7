// Stands in for the parking ANPR SDK's gx namespace (images, result values, exceptions), with only
// the members RecogParking calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace gx
{
    /// <summary>
    /// An error of the engine; RecogParking tells the timeout by its message.
    /// </summary>
    public class gxException : Exception
    {
        public const string TimedOut = "Function timed out [cpd] cpd_process: Query timed out.";

        public gxException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The four corners of a frame, clockwise from the top left.
    /// </summary>
    public struct gxPG4
    {
        public int x1, y1, x2, y2, x3, y3, x4, y4;
    }

    /// <summary>
    /// An 8-bit grey image held in memory; Dispose lets its pixels go.
    /// </summary>
    public class gxImage : IDisposable
    {
        internal byte[] m_pixels = new byte[0];
        internal int m_width;
        internal int m_height;
        private readonly string m_name;

        public gxImage(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Makes a blank image of the given size; the format and flags are not used (always grey).
        /// </summary>
        public void Create(int format, int width, int height, int flags)
        {
            if (width <= 0 || height <= 0)
                throw new gxException("gxImage " + m_name + ": invalid size " + width + "x" + height);
            m_width = width;
            m_height = height;
            m_pixels = new byte[width * height];
        }

        /// <summary>
        /// Decodes an image file (JPEG, PNG, BMP...) from memory; the image takes its size.
        /// </summary>
        public void LoadFromMem(byte[] data, int format)
        {
            try
            {
                using (var bmp = new Bitmap(new MemoryStream(data)))
                {
                    int w = bmp.Width, h = bmp.Height;
                    var grey = new byte[w * h];
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    var row = new byte[bd.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                        for (int x = 0; x < w; x++)
                            grey[y * w + x] = (byte)((row[x * 3] * 29 + row[x * 3 + 1] * 150 + row[x * 3 + 2] * 77) >> 8);
                    }
                    bmp.UnlockBits(bd);
                    m_width = w;
                    m_height = h;
                    m_pixels = grey;
                }
            }
            catch (Exception ex)
            {
                throw new gxException("gxImage " + m_name + ": cannot decode the image: " + ex.Message);
            }
        }

        public void Dispose()
        {
            m_pixels = new byte[0];
            m_width = 0;
            m_height = 0;
        }
    }

    /// <summary>
    /// Holds one value handed out by the engine: a result (its items by path), a string or a frame.
    /// Dispose empties it, and it may be filled again.
    /// </summary>
    public class gxVariant : IDisposable
    {
        internal object m_value;

        public object _get_variant()
        {
            return m_value;
        }

        public string GetUnicode(int maxLength)
        {
            var s = m_value as string;
            if (s == null)
                throw new gxException("gxVariant: the value is not a string");
            return s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        public gxPG4 GetGxPG4()
        {
            if (!(m_value is gxPG4))
                throw new gxException("gxVariant: the value is not a frame");
            return (gxPG4)m_value;
        }

        public void Dispose()
        {
            m_value = null;
        }
    }
}
