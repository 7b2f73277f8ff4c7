using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ZALVINIA.LprEngine
{
    /// <summary>
    /// Holds one native processor handle and turns native analysis results into managed Candidate
    /// lists. Every analyze overload runs the same steps in order: native analysis, a check of the
    /// returned handle, a copy with cvt, then release of that handle.
    /// </summary>
    internal sealed class ProcessorImpl : IProcessor
    {
        private NativeBackground _shimmy;
        private TalvoTorImpl _eng;
        /// <summary>
        /// A nonzero value marks the processor as live; cleanup sets it to zero.
        /// </summary>
        private IntPtr _hProc;

        public ProcessorImpl(TalvoTorImpl engine, NativeBackground shimmy, IntPtr hProc)
        {
            _eng = engine;
            _shimmy = shimmy;
            _hProc = hProc;
            // Takes one reference on _shimmy, which the single onReleaseRef in cleanup gives back.
            _shimmy.onNewRef();
        }

        ~ProcessorImpl()
        {
            cleanup();
        }   

        private void cleanup()
        {
           // This guard lets cleanup run more than once without harm. Dispose followed by the
           // finalizer, or Dispose called twice, releases the handle and the reference only once.
           if (_hProc != IntPtr.Zero)
           {
                _shimmy.ReferenceCounted_release(_hProc);
               _hProc = IntPtr.Zero;
                _eng = null;
                _shimmy.onReleaseRef();
                _shimmy = null;
           }
        }

        #region IProcessor Members

        public void Dispose()
        {
            cleanup();
            // Dispose has already released everything, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a false result reaches the engine's error check; a true result returns without
        /// touching the engine.
        /// </summary>
        private void check(bool bResult)
        {
            if (bResult)
                return;
            _eng.throwIfError();
        }

        /// <summary>
        /// For each index from 0 to count minus 1, fetches the candidate handle, copies its fields
        /// and elements into managed values, then releases that candidate. The hCds container
        /// itself is left to the caller to release. A count of zero leaves cds unchanged.
        /// </summary>
        private void cvt(IntPtr hCds, List< Candidate> cds)
        {
            uint nCandidates = _shimmy.Candidates_numCandidates_get(hCds);
            for (uint i = 0; i < nCandidates; ++i)
            {
                IntPtr hCd = _shimmy.Candidates_candidate_get(hCds, i);
                // cd and el are value types reused on each pass. Add stores a copy, so later
                // overwrites do not change items already added. Each candidate gets its own new
                // elements list.
                Candidate cd;
                Element el;
                cd.text = _shimmy.Candidate_text_get(hCd);
                cd.country = _shimmy.Candidate_country_get(hCd);
                cd.confidence = _shimmy.Candidate_confidence_get(hCd);
                // Only a value above zero counts as a bright background.
                cd.brightBackground = _shimmy.Candidate_brightBackground_get(hCd) > 0;
                cd.elements = new List<Element>();
                uint nElements = _shimmy.Candidate_numElements_get(hCd);
                for (uint j = 0; j < nElements; ++j)
                {
                    NativeBackground.TALVOTOR_Element
                            nativeElement;
                    _shimmy.Candidate_element_get(hCd, j, out nativeElement);
                    el.glyph = nativeElement.glyph;
                    el.confidence = nativeElement.fConfidence;
                    // For example, left 10, top 5, width 20 and height 30 give a Rectangle whose
                    // Right is 30 and whose Bottom is 35.
                    el.bbox = new Rectangle();
                    el.bbox.X = nativeElement.boundingBox.left;
                    el.bbox.Y = nativeElement.boundingBox.top;
                    el.bbox.Width = nativeElement.boundingBox.width;
                    el.bbox.Height = nativeElement.boundingBox.height;
                    cd.elements.Add(el);
                }
                // The candidate handle is released only after all of its elements have been read.
                _shimmy.ReferenceCounted_release(hCd);
                cds.Add(cd);
            }
        }

        /// <summary>
        /// widthStep is the row stride in bytes and is passed as Stride by the Bitmap overload. It
        /// can exceed width when rows are padded.
        /// </summary>
        public List< Candidate > analyze(
            IntPtr pImgData,
            uint widthStep,
            uint width,
            uint height,
            uint maxCharHeight
        )
        {
            List< Candidate> cds = new List< Candidate>();
            IntPtr hCds = _shimmy.Processor_analyzeBuffer(
                _hProc,
                pImgData,
                widthStep,
                width,
                height,
                maxCharHeight
            );
            // A zero handle means failure. Checking before cvt keeps a zero handle away from the
            // candidate getters.
            check(hCds != IntPtr.Zero);
            cvt(hCds, cds);
            _shimmy.ReferenceCounted_release(hCds);

            return cds;
        }

        public List< Candidate> analyze(
            Bitmap img,
            uint maxCharHeight
        )
        {
            List< Candidate> cds = new List< Candidate>();
            Rectangle rect = new Rectangle(0, 0, img.Width, img.Height);
            IntPtr hCds = IntPtr.Zero;
            // Only 24bpp RGB and 8bpp indexed images reach native code. Any other format throws
            // first.
            switch (img.PixelFormat)
            {
                case PixelFormat.Format24bppRgb:
                    {
                        // Scan0 and Stride are valid only while the bits are locked, so the native
                        // analysis must finish before UnlockBits.
                        BitmapData data = img.LockBits(rect,
                                        ImageLockMode.ReadOnly, img.PixelFormat);
                        // GDI+ stores 24bpp pixels in blue, green, red byte order, so weight 0
                        // goes to blue. The weights sum to 1.0 (0.114 + 0.587 + 0.299), so a pixel
                        // with every channel at 200 weighs in at 200.
                        hCds = _shimmy.Processor_analyzeBuffer_C3(
                            _hProc,
                            data.Scan0,
                            (uint)data.Stride,
                            (uint)img.Width,
                            (uint)img.Height,
                            maxCharHeight,
                            0.114f, // coeff 0 - blue
                            0.587f, // coeff 1 - green
                            0.299f  // coeff 2 - red
                        );
                        img.UnlockBits(data);
                        break;
                    }
                case PixelFormat.Format8bppIndexed:
                    {
                           BitmapData data = img.LockBits(rect,
                                        ImageLockMode.ReadOnly, img.PixelFormat);
                        // The raw index bytes are passed with no palette, so the native side sees
                        // indices, not colours.
                        hCds = _shimmy.Processor_analyzeBuffer(
                            _hProc,
                            data.Scan0,
                            (uint)data.Stride,
                            (uint)img.Width,
                            (uint)img.Height,
                            maxCharHeight
                        );
                        img.UnlockBits(data);
                        break;
                    }
                default:
                    throw new Exception(string.Format("Unsupported pixel format: {0}", img.PixelFormat.ToString()));
            }
            check(hCds != IntPtr.Zero);
            cvt(hCds, cds);
            _shimmy.ReferenceCounted_release(hCds);

            return cds;
        }

        /// <summary>
        /// fWeight0 applies to the first byte of each pixel, which is where the Bitmap overload
        /// passes its blue weight.
        /// </summary>
        public List< Candidate> analyze_C3(
                IntPtr pImgData,
                uint widthStep,
                uint width,
                uint height,
                uint maxCharHeight,
                float fWeight0,
                float fWeight1,
                float fWeight2
        )
        {
            List< Candidate> cds = new List< Candidate>();
            IntPtr hCds = _shimmy.Processor_analyzeBuffer_C3(
                _hProc,
                pImgData,
                widthStep,
                width,
                height,
                maxCharHeight,
                fWeight0,
                fWeight1,
                fWeight2
            );
            check(hCds != IntPtr.Zero);
            cvt(hCds, cds);
            _shimmy.ReferenceCounted_release(hCds);

            return cds;
        }

        public List< Candidate> analyze(
            string imgPath,
            uint maxCharHeight
        )
        {
            List< Candidate> cds = new List< Candidate>();
            // The native side opens the file from the path; only the result handle comes back.
            IntPtr hCds = _shimmy.Processor_analyzeFile(
                _hProc,
                imgPath,
                maxCharHeight
            );
            check(hCds != IntPtr.Zero);
            cvt(hCds, cds);
            _shimmy.ReferenceCounted_release(hCds);

            return cds;
        }

        #endregion
    }
}
