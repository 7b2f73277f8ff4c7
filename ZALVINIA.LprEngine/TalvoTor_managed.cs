/*
 * Wraps a native recognition engine, reached through calls on a NativeBackground handle, behind a
 * managed API of plain structs and interfaces, and republishes that API to COM through a second
 * set of dual interfaces and thin wrapper classes. A client gets an engine from TalvoTor.Setup or
 * by creating the COM TalvoTor, can set a product key and country weights, then calls
 * createProcessor and one of its analyze overloads. Those overloads return candidate strings with
 * country, confidence and per-glyph elements. The COM wrappers hold the managed objects, convert
 * int arguments to uint, and wrap each returned list or struct in a new wrapper object on access.
 * Native calls report failure through return codes, which TalvoTorImpl turns into exceptions by
 * polling the engine's last error.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;

namespace ZALVINIA.LprEngine {
    /// <summary>
    /// Four-part engine version, filled field by field from the native version record in
    /// TalvoTorImpl.versionNumber; ComVisible(false) keeps it out of the COM type library, and COM
    /// clients read it through IVersionNumber instead.
    /// </summary>
    [ComVisible (false)]
    public struct VersionNumber
    {
        public int A;
        public int B;
        public int C;
        public int D;
    }

    [ComVisible (false)]
    public struct Element {
        public char glyph;
        public float confidence;
        public Rectangle bbox;
    }

    /// <summary>
    /// One recognized string with its country code, confidence, background flag and glyph elements;
    /// elements is a reference, so copying the struct shares the same list.
    /// </summary>
    [ComVisible (false)]
    public struct Candidate
    {
        public string text;
        public string country;
        public float confidence;
        public bool brightBackground;

        public List<Element> elements;
    }

    [ComVisible (false)]
        public interface ITalvoTor : System.IDisposable
    {
        uint         numSupportedCountries { get; }
        VersionNumber versionNumber { get; }
        string  get_countryCode(uint id);
        float   get_countryWeight(uint id);
        void    set_countryWeight(uint id, float val);
        float   get_countryWeight(string id);
        void    set_countryWeight(string id, float val);
        void    realizeCountryWeights();
        IProcessor
                createProcessor();
        void    set_productKey(string productKeyPath);
        void    set_productKey(byte[] productKey);
    }

    /// <summary>
    /// Reads candidates from raw pixel memory (pointer, row step widthStep, width, height), from a
    /// Bitmap or from an image file path; maxCharHeight is passed through to the engine unchanged.
    /// </summary>
    [ComVisible (false)]
    public interface IProcessor : System.IDisposable
    {
        List<Candidate>
                analyze (System.IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight);
        List<Candidate>
                analyze_C3(System.IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight, float fWeight0, float fWeight1, float fWeight2);
        List<Candidate>
                analyze (Bitmap img, uint maxCharHeight);
        List<Candidate>
                analyze (string imgPath, uint maxCharHeight);
    }
}
namespace ZALVINIA.LprEngine.COM {
    /// <summary>
    /// Dual interfaces allow both IDispatch late binding and vtable calls, and each fixed Guid is
    /// the COM identity of its interface, so changing one breaks clients built against it.
    /// </summary>
    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("2509AEF4-20F8-4A64-B628-02B5CF553CFE")]
        public interface ICandidate
    {
        string text { get; }
        string country { get; }
        float confidence { get; }
        bool brightBackground { get; }

        IElements elements { get; }
    }

    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("123821AF-78DB-4DAB-872E-12C7B577DB5B")]
        public interface ICandidates
    {
        int numCandidates { get; }

        ICandidate get_candidate(int id);
    }

    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("BF85EDBA-573B-42DB-9BA6-C45A1A26B5A0")]
        public interface IElement
    {
        char glyph { get; }
        float confidence { get; }
        System.Drawing.Rectangle bbox { get; }
    }

    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("B475862D-FC38-46D3-AA8E-98EB0F117F39")]
        public interface IElements
    {
        int numElements { get; }
        IElement get_element(int id);
    }

    /// <summary>
    /// Mirrors the managed ITalvoTor with int in place of uint; the COM wrapper class casts each
    /// value across.
    /// </summary>
    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("7F0B70BD-D077-4E5B-BE43-605AEDBF3C21")]
        public interface ITalvoTor : System.IDisposable
    {
        int         numSupportedCountries { get; }
        IVersionNumber versionNumber { get; }
        string  get_countryCode(int id);
        float   get_countryWeight(int id);
        void    set_countryWeight(int id, float val);
        float   get_countryWeight(string id);
        void    set_countryWeight(string id, float val);
        void    realizeCountryWeights();
        IProcessor
                createProcessor();
        void    set_productKey(string productKeyPath);
        void    set_productKey(byte[] productKey);
    }

    /// <summary>
    /// Same overloads as the managed IProcessor, but results come back as ICandidates so COM
    /// clients can walk them by index.
    /// </summary>
    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("9CF7D870-F157-44F1-B47B-2D5CFAC95413")]
        public interface IProcessor : System.IDisposable
    {
        ICandidates analyze(System.IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight);
        ICandidates analyze_C3(System.IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight, float fWeight0, float fWeight1, float fWeight2);
        ICandidates analyze (Bitmap img, int maxCharHeight);
        ICandidates analyze (string imgPath, int maxCharHeight);
    }

    [ComVisible (true), InterfaceType (ComInterfaceType.InterfaceIsDual), Guid ("BC9E764C-A189-46DE-8E53-E139359879F3")]
        public interface IVersionNumber
    {
        int A { get; }
        int B { get; }
        int C { get; }
        int D { get; }
    }

    // COM wrappers

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("C18B0997-75ED-4238-ADDF-9851E964B973")]
        public sealed class TalvoTor : ITalvoTor
    {
        /// <summary>
        /// Managed engine created by Setup in the constructor; ClassInterfaceType.None means COM
        /// clients see only ITalvoTor and no generated class interface.
        /// </summary>
        private ZALVINIA.LprEngine.ITalvoTor _lpr;

        public int numSupportedCountries{
            get{
                return (int)_lpr.numSupportedCountries;
            }
        }
        public ZALVINIA.LprEngine.COM.IVersionNumber versionNumber{
            get{
                return new VersionNumber (_lpr.versionNumber);
            }
        }

        /// <summary>
        /// COM activation calls this parameterless constructor, so each COM object gets its own
        /// engine and native handle; if Setup throws, activation fails and _lpr stays null.
        /// </summary>
        public TalvoTor(){
            _lpr = ZALVINIA.LprEngine.TalvoTor.Setup();
        }

        /// <summary>
        /// Releases the engine when a COM client drops the object without calling Dispose.
        /// </summary>
        ~TalvoTor(){
            cleanup();
        }

        private void cleanup(){
            // _lpr stays null when Setup threw in the constructor; the finalizer still runs then.
            if(_lpr != null){
                _lpr.Dispose ();
            }
        }

        /// <summary>
        /// A second call is harmless, because TalvoTorImpl.cleanup clears its handle on the first
        /// one.
        /// </summary>
        public void Dispose(){
            cleanup();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The cast is unchecked unless overflow checking is enabled for the project, so a negative
        /// id reaches the engine as a large unsigned value, e.g. -1 becomes 4294967295.
        /// </summary>
        public string get_countryCode(int id){
            return _lpr.get_countryCode((uint)id);
        }
        public float get_countryWeight(int id){
            return _lpr.get_countryWeight((uint)id);
        }
        public void set_countryWeight(int id, float val){
            _lpr.set_countryWeight((uint)id, val);
        }
        public float get_countryWeight(string id){
            return _lpr.get_countryWeight(id);
        }
        public void set_countryWeight(string id, float val){
            _lpr.set_countryWeight(id, val);
        }
        public void realizeCountryWeights(){
            _lpr.realizeCountryWeights ();
        }
        /// <summary>
        /// The returned wrapper owns the new processor and disposes it from its own Dispose or
        /// finalizer.
        /// </summary>
        public ZALVINIA.LprEngine.COM.IProcessor createProcessor(){
            return new Processor (_lpr.createProcessor());
        }
        public void set_productKey(string productKeyPath){
            _lpr.set_productKey (productKeyPath);
        }
        public void set_productKey(byte[] productKey){
            _lpr.set_productKey (productKey);
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("EFA48837-5051-46BF-8AF2-099CEA814825")]
        sealed class Candidates : ICandidates
    {
        /// <summary>
        /// The list returned by analyze is kept, not copied; an id outside 0..numCandidates-1 makes
        /// the indexer throw ArgumentOutOfRangeException.
        /// </summary>
        private List<ZALVINIA.LprEngine.Candidate> _candidates;

        public int numCandidates{
            get{
                return _candidates.Count;
            }
        }

        internal Candidates(List<ZALVINIA.LprEngine.Candidate> candidates){
            _candidates = candidates;
        }

        /// <summary>
        /// Each call wraps a fresh copy of the struct, so two calls with the same id give two
        /// distinct COM objects.
        /// </summary>
        public ICandidate get_candidate(int id){
            return new Candidate (_candidates[id]);
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("C537B2A9-0BEC-4808-80F3-1D25EBCBB1B8")]
        sealed class Candidate : ICandidate
    {
        /// <summary>
        /// Struct copy of the managed candidate; only its elements list is shared with the
        /// original.
        /// </summary>
        private ZALVINIA.LprEngine.Candidate _cand;

        public string text{
            get{
                return _cand.text;
            }
        }
        public string country{
            get{
                return _cand.country;
            }
        }
        public float confidence{
            get{
                return _cand.confidence;
            }
        }
        public bool brightBackground{
            get{
                return _cand.brightBackground;
            }
        }

        /// <summary>
        /// A new Elements wrapper is built on every read, wrapping the candidate's list directly.
        /// </summary>
        public IElements elements{
            get{
                return new Elements(_cand.elements);
            }
        }

        internal Candidate(ZALVINIA.LprEngine.Candidate cand){
            _cand = cand;
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("EFF40DB6-0B16-4F0A-9298-F26AD8C32944")]
        sealed class Elements : IElements
    {
        private List<ZALVINIA.LprEngine.Element> _elements;

        public int numElements{
            get{
                return _elements.Count;
            }
        }

        internal Elements(List<ZALVINIA.LprEngine.Element> elements){
            _elements = elements;
        }

        /// <summary>
        /// An id outside 0..numElements-1 throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public IElement get_element(int id){
            return new Element (_elements[id]);
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("60B65CB4-F000-4DD8-B052-8EE88707B50B")]
        sealed class Element : IElement
    {
        private ZALVINIA.LprEngine.Element _elem;

        public char glyph{
            get{
                return _elem.glyph;
            }
        }
        public float confidence{
            get{
                return _elem.confidence;
            }
        }
        /// <summary>
        /// Rectangle is a struct, so callers receive a copy of the box.
        /// </summary>
        public System.Drawing.Rectangle bbox{
            get{
                return _elem.bbox;
            }
        }

        internal Element(ZALVINIA.LprEngine.Element elem){
            _elem = elem;
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("3C8AFB5E-365F-4D0B-ADAF-BD973B7FE221")]
        class VersionNumber : IVersionNumber
    {
        /// <summary>
        /// Snapshot taken when versionNumber was read; it does not follow later changes in the
        /// engine.
        /// </summary>
        private ZALVINIA.LprEngine.VersionNumber _vn;

        public int A{
            get{
                return _vn.A;
            }
        }
        public int B{
            get{
                return _vn.B;
            }
        }
        public int C{
            get{
                return _vn.C;
            }
        }
        public int D{
            get{
                return _vn.D;
            }
        }

        internal VersionNumber(ZALVINIA.LprEngine.VersionNumber vn){
            _vn = vn;
        }
    }

    [ComVisible (true), ClassInterface (ClassInterfaceType.None), Guid ("418F3BF6-EF32-4113-AEDA-58C56D56D16F")]
        sealed class Processor : IProcessor
    {
        /// <summary>
        /// Processor owned by this wrapper, created by TalvoTor.createProcessor.
        /// </summary>
        private ZALVINIA.LprEngine.IProcessor _proc;

        internal Processor(ZALVINIA.LprEngine.IProcessor proc){
            _proc = proc;
        }

        /// <summary>
        /// The finalizer disposes the inner processor, in the same pattern as the COM TalvoTor
        /// wrapper.
        /// </summary>
        ~Processor(){
            cleanup();
        }

        private void cleanup()
        {
            _proc.Dispose ();
        }

        public void Dispose()
        {
            cleanup ();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each analyze overload casts its int sizes to uint the same way and wraps the returned
        /// list, uncopied, in a new Candidates object.
        /// </summary>
        public ICandidates analyze(System.IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight){
            return new Candidates (_proc.analyze(pImgData, (uint)widthStep, (uint)width, (uint)height, (uint)maxCharHeight));
        }
        public ICandidates analyze(Bitmap img, int maxCharHeight){
            return new Candidates (_proc.analyze(img, (uint)maxCharHeight));
        }
        public ICandidates analyze_C3(System.IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight, float fWeight0, float fWeight1, float fWeight2){
            // The three weights go to the engine unchanged.
            return new Candidates (_proc.analyze_C3(pImgData, (uint)widthStep, (uint)width, (uint)height, (uint)maxCharHeight, fWeight0, fWeight1, fWeight2));
        }
        public ICandidates analyze(string imgPath, int maxCharHeight){
            return new Candidates (_proc.analyze(imgPath, (uint)maxCharHeight));
        }
    }
}

namespace ZALVINIA.LprEngine {
        /// <summary>
        /// Owns one native engine handle and the NativeBackground instance used for every call on
        /// it; createProcessor passes both, plus this engine, to each ProcessorImpl.
        /// </summary>
        internal sealed class TalvoTorImpl : ITalvoTor
    {
        private NativeBackground _shimmy;
        private System.IntPtr _hEng;

        public uint numSupportedCountries{
            get{ return _shimmy.numSupportedCountries_get (_hEng); }
        }

        /// <summary>
        /// Copies the four native fields into the managed struct, casting each to int; a failed
        /// native read throws only if the engine reports a pending error.
        /// </summary>
        public VersionNumber versionNumber {
            get {
                VersionNumber ret;
                NativeBackground.TALVOTOR_VersionNumber ver;
                check(_shimmy.versionNumber_get(_hEng, out ver) > 0);
                ret.A = (int)ver.A;
                ret.B = (int)ver.B;
                ret.C = (int)ver.C;
                ret.D = (int)ver.D;
                return ret;
            }
        }

        /// <summary>
        /// onNewRef runs only after Setup returned a non-zero handle, matching cleanup, which calls
        /// onReleaseRef only for a non-zero handle; when the constructor throws, the finalizer's
        /// cleanup therefore does nothing.
        /// </summary>
        public TalvoTorImpl()
        {
            _shimmy = new NativeBackground();
            _hEng = _shimmy.Setup ();
            if(_hEng == System.IntPtr.Zero){
                throw new System.Exception ("Unable to create engine");
            }
            _shimmy.onNewRef();
        }

        ~TalvoTorImpl()
        {
            cleanup();
        }

        /// <summary>
        /// The handle guard makes repeat calls no-ops. Other members must not be used after
        /// cleanup, since _shimmy is null by then.
        /// </summary>
        private void cleanup()
        {
            if(_hEng != System.IntPtr.Zero ){
                _shimmy.ReferenceCounted_release (_hEng);
                _hEng = System.IntPtr.Zero;
                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        public void Dispose()
        {
            cleanup ();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The description is read before the error handle is released, because the text comes from
        /// that handle; with no pending error the method returns without throwing.
        /// </summary>
        public void throwIfError()
        {
            // poll for errors
            System.IntPtr hErr = _shimmy.lastError_get(_hEng, 1);
            if(hErr != System.IntPtr.Zero){
                System.Exception ex = new System.Exception (_shimmy.ErrorInfo_description_get(hErr));
                _shimmy.ReferenceCounted_release (hErr);
                throw ex;
            }
        }

        /// <summary>
        /// A false result alone does not throw: when the engine holds no error, the caller carries
        /// on and returns whatever its out value holds.
        /// </summary>
        private void check(bool bResult){
            if(!bResult){
                throwIfError ();
            }
        }

        public string get_countryCode(uint id)
        {
            string ret;
            check (_shimmy.countryCode_get (_hEng, id, out ret) > 0);
            return ret;
        }
        public float get_countryWeight(uint id)
        {
            float ret;
            check (_shimmy.countryFromIdWeight_get (_hEng, id, out ret) > 0);
            return ret;
        }
        public void set_countryWeight(uint id, float val)
        {
            check (_shimmy.countryFromIdWeight_set (_hEng, id, val) > 0);
        }
        public float get_countryWeight(string id)
        {
            float ret;
            check (_shimmy.countryFromStringWeight_get (_hEng, id, out ret) > 0);
            return ret;
        }
        public void set_countryWeight(string id, float val)
        {
            check (_shimmy.countryFromStringWeight_set (_hEng, id, val) > 0);
        }
        public void realizeCountryWeights()
        {
            check (_shimmy.realizeCountryWeights(_hEng) > 0);
        }

        /// <summary>
        /// Handing over this engine and the shared NativeBackground sends the processor's calls to
        /// the same native layer.
        /// </summary>
        public IProcessor createProcessor()
        {
            System.IntPtr hProc = _shimmy.createProcessor(_hEng);
            check (hProc != System.IntPtr.Zero);
            return new ProcessorImpl (this, _shimmy, hProc);
        }

        public void set_productKey(string productKeyPath)
        {
            check (_shimmy.productKeyFromFile_set (_hEng, productKeyPath) > 0);
        }

        /// <summary>
        /// Pinning keeps the garbage collector from moving the array while native code reads it;
        /// GetLength(0) of a one-dimensional array equals its Length.
        /// </summary>
        public void set_productKey(byte[] productKey)
        {
            // make sure we can access the memory
            GCHandle GCH = GCHandle.Alloc (productKey, GCHandleType.Pinned);
            // do the interop call
            int ret = _shimmy.productKeyFromBuffer_set(_hEng, GCH.AddrOfPinnedObject(), (uint)productKey.GetLength(0));
            // The pin is released before check, so it is also freed when check throws.
            GCH.Free();
            // check
            check(ret > 0);
        }
    }

    /// <summary>
    /// The private constructor leaves Setup as the only entry point; each call builds a separate
    /// engine with its own native handle, and a failed native setup throws from TalvoTorImpl's
    /// constructor.
    /// </summary>
    [ComVisible (false)]
    public sealed class TalvoTor
    {
        private TalvoTor(){}

        static public ITalvoTor Setup (){
            return new TalvoTorImpl ();
        }
    }
}
