// Stands in for the parking ANPR SDK's reader: hands the reading of the plate to Tesseract
// (Debian libtesseract5 with tesseract-ocr-eng) through its C API.
using System;
using System.Runtime.InteropServices;

namespace cm
{
    /// <summary>
    /// One line of text read from a grey image, with its box.
    /// </summary>
    internal class TextLine
    {
        public string Text;
        public float Confidence;
        public int Left, Top, Right, Bottom;
    }

    internal static class Tesseract
    {
        private const string Lib = "libtesseract.so.5";
        private const int PSM_AUTO = 3;
        private const int RIL_TEXTLINE = 2;

        [DllImport(Lib)] private static extern IntPtr TessBaseAPICreate();
        [DllImport(Lib)] private static extern void TessBaseAPIDelete(IntPtr api);
        [DllImport(Lib)] private static extern int TessBaseAPIInit3(IntPtr api, string datapath, string language);
        [DllImport(Lib)] private static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
        [DllImport(Lib)] private static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
        [DllImport(Lib)] private static extern void TessBaseAPISetImage(IntPtr api, byte[] data, int width, int height, int bytesPerPixel, int bytesPerLine);
        [DllImport(Lib)] private static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
        [DllImport(Lib)] private static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
        [DllImport(Lib)] private static extern IntPtr TessResultIteratorGetPageIterator(IntPtr it);
        [DllImport(Lib)] private static extern int TessResultIteratorNext(IntPtr it, int level);
        [DllImport(Lib)] private static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr it, int level);
        [DllImport(Lib)] private static extern float TessResultIteratorConfidence(IntPtr it, int level);
        [DllImport(Lib)] private static extern void TessResultIteratorDelete(IntPtr it);
        [DllImport(Lib)] private static extern int TessPageIteratorBoundingBox(IntPtr it, int level, out int left, out int top, out int right, out int bottom);
        [DllImport(Lib)] private static extern void TessDeleteText(IntPtr text);

        /// <summary>
        /// Reads the line of capitals and digits Tesseract is most confident of, spaces removed;
        /// null when it finds none. Throws when Tesseract cannot start.
        /// </summary>
        public static TextLine ReadBestLine(byte[] grey, int width, int height)
        {
            IntPtr api = TessBaseAPICreate();
            try
            {
                if (TessBaseAPIInit3(api, null, "eng") != 0)
                    throw new InvalidOperationException("Tesseract cannot load its English data");
                TessBaseAPISetVariable(api, "tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
                TessBaseAPISetPageSegMode(api, PSM_AUTO);
                TessBaseAPISetImage(api, grey, width, height, 1, width);
                if (TessBaseAPIRecognize(api, IntPtr.Zero) != 0)
                    throw new InvalidOperationException("Tesseract could not read the image");
                IntPtr it = TessBaseAPIGetIterator(api);
                if (it == IntPtr.Zero)
                    return null;
                TextLine best = null;
                try
                {
                    do
                    {
                        IntPtr p = TessResultIteratorGetUTF8Text(it, RIL_TEXTLINE);
                        if (p == IntPtr.Zero)
                            continue;
                        string text = Marshal.PtrToStringAnsi(p).Replace(" ", "").Trim();
                        TessDeleteText(p);
                        float conf = TessResultIteratorConfidence(it, RIL_TEXTLINE);
                        if (text.Length == 0 || (best != null && best.Confidence >= conf))
                            continue;
                        var line = new TextLine { Text = text, Confidence = conf };
                        TessPageIteratorBoundingBox(TessResultIteratorGetPageIterator(it), RIL_TEXTLINE, out line.Left, out line.Top, out line.Right, out line.Bottom);
                        best = line;
                    }
                    while (TessResultIteratorNext(it, RIL_TEXTLINE) != 0);
                }
                finally
                {
                    TessResultIteratorDelete(it);
                }
                return best;
            }
            finally
            {
                TessBaseAPIDelete(api);
            }
        }
    }
}
