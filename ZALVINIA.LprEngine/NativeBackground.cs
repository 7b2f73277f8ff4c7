/*
 * Loads the native library from a "native\x86" or "native\x64" folder next to this assembly and
 * binds each of its exports to a delegate field. Public wrapper methods forward opaque handles and
 * values to those delegates, turning returned UTF-16 string pointers into managed strings. The
 * constructor must finish loading before any wrapper is used, because every delegate is assigned
 * during construction. A count kept through onNewRef and onReleaseRef stops the finalizer from
 * unloading the library while it is above zero. Dispose unloads the library no matter what the
 * count is.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

// NOTE: This ugly code is here to avoid the need for a seperate DLL to chainload the native DLL thus reducing the number of dependencies of the .NET code.
namespace ZALVINIA.LprEngine
{
	class NativeBackground : IDisposable
	{
		/// <summary>
		/// Module handle returned by LoadLibrary; zero means nothing is loaded. setup and cleanup
		/// both test it, so loading and unloading happen at most once for each load.
		/// </summary>
		IntPtr _hTalvoTorNative = IntPtr.Zero;
		/// <summary>
		/// Outstanding-reference count, changed only through Interlocked and read only by the
		/// finalizer.
		/// </summary>
		private int _cRefs;
		
		public NativeBackground()
		{
			_hTalvoTorNative = IntPtr.Zero;
			_cRefs = 0;
			
			// Loading inside the constructor means a missing library surfaces as an exception from
			// `new`, and no instance exists whose delegates are null.
			setup();
		}

		/// <summary>
		/// While any reference is counted, the finalizer re-registers itself and returns, so the
		/// library stays loaded. The finalizer runs again on a later collection, and it unloads
		/// only once the count has fallen to zero or below.
		/// </summary>
		~NativeBackground()
		{
			if (_cRefs > 0)
			{
				GC.ReRegisterForFinalize(this);
				return;
			}
			
			Dispose(false);
		}

		/// <summary>
		/// Looks up the export whose name equals the delegate type's own name, so each delegate
		/// type must be named exactly like its native export. For example, the field typed
		/// SIMPLELPR_Setup is bound to the export "SIMPLELPR_Setup". The field is passed by ref so
		/// this method can assign it, and T is inferred from the field's declared type.
		/// </summary>
		void pin<T>(ref T del) where T : class
		{
			Type mytype = typeof (T);
			del = Marshal.GetDelegateForFunctionPointer(GetProcAddress(_hTalvoTorNative, mytype.Name), mytype) as T;
		}

		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32.dll", EntryPoint = "SetDllDirectory")]
		static extern void SetDllDirectory(string lpFileName);

		[DllImport("kernel32.dll")]
		static extern IntPtr FreeLibrary(IntPtr library);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		void setup()
		{
			// Skips loading when a handle is already held, so the library is never loaded twice
			// through one instance.
			if (_hTalvoTorNative != IntPtr.Zero)
				return;
				
			String codeBase = Assembly.GetExecutingAssembly().CodeBase;
			if(codeBase.StartsWith("file://"))
				codeBase = codeBase.Remove(0,8);
				
			// The pointer size picks the folder that matches the process bitness: 4 bytes gives
			// x86, any other size gives x64. Continuing the example on a 64-bit process, this
			// yields "C:/app\native\x64".
			String basePath = Path.Combine(Path.Combine(Path.GetDirectoryName(codeBase), "native"), IntPtr.Size == 4 ? "x86" : "x64");
			String libPath = Path.Combine(basePath, "TalvoTor_native.dll");
			// Adding the folder to the DLL search path before LoadLibrary lets Windows find any
			// DLLs the native library itself depends on in that same folder.
			SetDllDirectory(basePath);
			_hTalvoTorNative = LoadLibrary(libPath);
			if (_hTalvoTorNative == IntPtr.Zero)
				throw new Exception("TalvoTor_native.dll not found. Make sure that the contents of the 'native' folder is accessible.");
				
			// Each of these lookups runs during construction, so the loaded library must export
			// every name in this list.
			pin(ref _TALVOTOR_ReferenceCounted_addRef);
			pin(ref _TALVOTOR_ReferenceCounted_release);
			pin(ref _TALVOTOR_ErrorInfo_errorCode_get);
			pin(ref _TALVOTOR_ErrorInfo_description_get);
			pin(ref _TALVOTOR_Candidate_text_get);
			pin(ref _TALVOTOR_Candidate_country_get);
			pin(ref _TALVOTOR_Candidate_confidence_get);
			pin(ref _TALVOTOR_Candidate_brightBackground_get);
			pin(ref _TALVOTOR_Candidate_numElements_get);
			pin(ref _TALVOTOR_Candidate_element_get);
			pin(ref _TALVOTOR_Candidates_numCandidates_get);
			pin(ref _TALVOTOR_Candidates_candidate_get);
			pin(ref _TALVOTOR_Processor_analyzeBuffer);
			pin(ref _TALVOTOR_Processor_analyzeBuffer_C3);
			pin(ref _TALVOTOR_Processor_analyzeFile);
			pin(ref _TALVOTOR_numSupportedCountries_get);
			pin(ref _TALVOTOR_countryCode_get);
			pin(ref _TALVOTOR_countryFromIdWeight_get);
			pin(ref _TALVOTOR_countryFromStringWeight_get);
			pin(ref _TALVOTOR_countryFromIdWeight_set);
			pin(ref _TALVOTOR_countryFromStringWeight_set);
			pin(ref _TALVOTOR_realizeCountryWeights);
			pin(ref _TALVOTOR_lastError_get);
			pin(ref _TALVOTOR_createProcessor);
			pin(ref _TALVOTOR_productKeyFromFile_set);
			pin(ref _TALVOTOR_productKeyFromBuffer_set);
			pin(ref _TALVOTOR_versionNumber_get);
			pin(ref _TALVOTOR_Setup);
		}

		void cleanup()
		{
			// Zeroing the handle after FreeLibrary makes a second Dispose or finalizer call do
			// nothing, and it turns the addRef and release wrappers into no-ops.
			if (_hTalvoTorNative != IntPtr.Zero)
			{
				FreeLibrary(_hTalvoTorNative);
				_hTalvoTorNative = IntPtr.Zero;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			cleanup();
		}

		/// <summary>
		/// Standard dispose pattern. Once the library is freed here, suppressing finalization keeps
		/// the finalizer from running cleanup again.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Called as references to the native side are handed out. Interlocked is needed because
		/// the finalizer thread reads the count while other threads may change it.
		/// </summary>
		public void onNewRef()
		{
			Interlocked.Increment(ref _cRefs);
		}
		public void onReleaseRef()
		{
			Interlocked.Decrement(ref _cRefs);
		}

		/// <summary>
		/// Sequential layout with Pack = 8 must match the native structure byte for byte, because
		/// the struct is filled through an out parameter from native code.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct TALVOTOR_Element
		{
			[MarshalAs(UnmanagedType.R4)]
			public float fConfidence;
			public TALVOTOR_Rect boundingBox;
			public Char glyph;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct TALVOTOR_Rect
		{
			public Int32 left;
			public Int32 top;
			public Int32 width;
			public Int32 height;
		}

		/// <summary>
		/// Four unsigned 32-bit fields, 16 bytes in all, filled by versionNumber_get.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct TALVOTOR_VersionNumber
		{
			public UInt32 A;
			public UInt32 B;
			public UInt32 C;
			public UInt32 D;
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ReferenceCounted_addRef(IntPtr hObj);
		SIMPLELPR_ReferenceCounted_addRef _TALVOTOR_ReferenceCounted_addRef;
		
		/// <summary>
		/// The zero-handle guard lets callers release or add references to native objects after the
		/// library has been unloaded without calling into freed code. The other wrappers have no
		/// such guard.
		/// </summary>
		public void ReferenceCounted_addRef(IntPtr hObj)
		{
			if (_hTalvoTorNative == IntPtr.Zero)
				return;

			_TALVOTOR_ReferenceCounted_addRef(hObj);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ReferenceCounted_release(IntPtr hObj);
		SIMPLELPR_ReferenceCounted_release _TALVOTOR_ReferenceCounted_release;
		
		public void ReferenceCounted_release(IntPtr hObj)
		{
			if (_hTalvoTorNative == IntPtr.Zero)
				return;

			_TALVOTOR_ReferenceCounted_release(hObj);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_ErrorInfo_errorCode_get(IntPtr hErrInfo);
		SIMPLELPR_ErrorInfo_errorCode_get _TALVOTOR_ErrorInfo_errorCode_get;
		
		public UInt32 ErrorInfo_errorCode_get(IntPtr hErrInfo)
		{
			return _TALVOTOR_ErrorInfo_errorCode_get(hErrInfo);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_ErrorInfo_description_get(IntPtr hErrInfo);
		SIMPLELPR_ErrorInfo_description_get _TALVOTOR_ErrorInfo_description_get;
		
		/// <summary>
		/// PtrToStringUni copies the null-terminated UTF-16 text into a new managed string and
		/// returns null for a zero pointer. No native memory is released here.
		/// </summary>
		public string ErrorInfo_description_get(IntPtr hErrInfo)
		{
			return Marshal.PtrToStringUni(_TALVOTOR_ErrorInfo_description_get(hErrInfo));
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Candidate_text_get(IntPtr hCandidate);
		SIMPLELPR_Candidate_text_get _TALVOTOR_Candidate_text_get;
		
		public string Candidate_text_get(IntPtr hCandidate)
		{
			return Marshal.PtrToStringUni(_TALVOTOR_Candidate_text_get(hCandidate));
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Candidate_country_get(IntPtr hCandidate);
		SIMPLELPR_Candidate_country_get _TALVOTOR_Candidate_country_get;
		
		public string Candidate_country_get(IntPtr hCandidate)
		{
			return Marshal.PtrToStringUni(_TALVOTOR_Candidate_country_get(hCandidate));
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate float SIMPLELPR_Candidate_confidence_get(IntPtr hCandidate);
		SIMPLELPR_Candidate_confidence_get _TALVOTOR_Candidate_confidence_get;
		
		public float Candidate_confidence_get(IntPtr hCandidate)
		{
			return _TALVOTOR_Candidate_confidence_get(hCandidate);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_Candidate_brightBackground_get(IntPtr hCandidate);
		SIMPLELPR_Candidate_brightBackground_get _TALVOTOR_Candidate_brightBackground_get;
		
		public int Candidate_brightBackground_get(IntPtr hCandidate)
		{
			return _TALVOTOR_Candidate_brightBackground_get(hCandidate);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_Candidate_numElements_get(IntPtr hCandidate);
		SIMPLELPR_Candidate_numElements_get _TALVOTOR_Candidate_numElements_get;
		
		public UInt32 Candidate_numElements_get(IntPtr hCandidate)
		{
			return _TALVOTOR_Candidate_numElements_get(hCandidate);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_Candidate_element_get(IntPtr hCandidate, UInt32 id, [MarshalAs(UnmanagedType.Struct)] out TALVOTOR_Element pElem);
		SIMPLELPR_Candidate_element_get _TALVOTOR_Candidate_element_get;
		
		/// <summary>
		/// The returned int is passed through unchanged, and pElem holds whatever the native call
		/// wrote.
		/// </summary>
		public int Candidate_element_get(IntPtr hCandidate, UInt32 id, out TALVOTOR_Element pElem)
		{
			return _TALVOTOR_Candidate_element_get(hCandidate, id, out pElem);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_Candidates_numCandidates_get(IntPtr hCandidates);
		SIMPLELPR_Candidates_numCandidates_get _TALVOTOR_Candidates_numCandidates_get;
		
		public UInt32 Candidates_numCandidates_get(IntPtr hCandidates)
		{
			return _TALVOTOR_Candidates_numCandidates_get(hCandidates);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Candidates_candidate_get(IntPtr hCandidates, UInt32 id);
		SIMPLELPR_Candidates_candidate_get _TALVOTOR_Candidates_candidate_get;
		
		/// <summary>
		/// Returns a raw candidate handle that can be passed to the Candidate_* wrappers.
		/// </summary>
		public IntPtr Candidates_candidate_get(IntPtr hCandidates, UInt32 id)
		{
			return _TALVOTOR_Candidates_candidate_get(hCandidates, id);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight);
		SIMPLELPR_Processor_analyzeBuffer _TALVOTOR_Processor_analyzeBuffer;
		
		/// <summary>
		/// The image pointer and all dimensions are forwarded unchanged. The caller must keep the
		/// buffer at pcvImgData valid for the whole call.
		/// </summary>
		public IntPtr Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight)
		{
			return _TALVOTOR_Processor_analyzeBuffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer_C3(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2);
		SIMPLELPR_Processor_analyzeBuffer_C3 _TALVOTOR_Processor_analyzeBuffer_C3;
		
		/// <summary>
		/// Same as Processor_analyzeBuffer, with three additional float weights passed through to
		/// the native call.
		/// </summary>
		public IntPtr Processor_analyzeBuffer_C3(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
		{
			return _TALVOTOR_Processor_analyzeBuffer_C3(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, fWeight0, fWeight1, fWeight2);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeFile(IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] String pcwsImgPath, UInt32 maxCharHeight);
		SIMPLELPR_Processor_analyzeFile _TALVOTOR_Processor_analyzeFile;
		
		/// <summary>
		/// The path is marshalled as a null-terminated UTF-16 string that exists only for the
		/// duration of the call.
		/// </summary>
		public IntPtr Processor_analyzeFile(IntPtr hProcessor, String pcwsImgPath, UInt32 maxCharHeight)
		{
			return _TALVOTOR_Processor_analyzeFile(hProcessor, pcwsImgPath, maxCharHeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_numSupportedCountries_get(IntPtr hEngine);
		SIMPLELPR_numSupportedCountries_get _TALVOTOR_numSupportedCountries_get;
		
		public UInt32 numSupportedCountries_get(IntPtr hEngine)
		{
			return _TALVOTOR_numSupportedCountries_get(hEngine);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_countryCode_get(IntPtr hEngine, UInt32 id, out IntPtr ppcwsCode);
		SIMPLELPR_countryCode_get _TALVOTOR_countryCode_get;
		
		/// <summary>
		/// The native pointer is converted only when the result is positive. For example, a result
		/// of 1 gives the UTF-16 code string, while a result of 0 or less leaves ppcwsCode null
		/// without reading the pointer.
		/// </summary>
		public int countryCode_get(IntPtr hEngine, UInt32 id, out String ppcwsCode)
		{
			IntPtr pRetValPpcwsCode;
			int retVal = _TALVOTOR_countryCode_get(hEngine, id, out pRetValPpcwsCode);
			ppcwsCode = retVal > 0 ? Marshal.PtrToStringUni(pRetValPpcwsCode) : null;
			return retVal;
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_countryFromIdWeight_get(IntPtr hEngine, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);
		SIMPLELPR_countryFromIdWeight_get _TALVOTOR_countryFromIdWeight_get;
		
		public int countryFromIdWeight_get(IntPtr hEngine, UInt32 id, out float pfWeight)
		{
			return _TALVOTOR_countryFromIdWeight_get(hEngine, id, out pfWeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_countryFromStringWeight_get(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String id, [MarshalAs(UnmanagedType.R4)] out float fWeight);
		SIMPLELPR_countryFromStringWeight_get _TALVOTOR_countryFromStringWeight_get;
		
		public int countryFromStringWeight_get(IntPtr hEngine, String id, out float fWeight)
		{
			return _TALVOTOR_countryFromStringWeight_get(hEngine, id, out fWeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_countryFromIdWeight_set(IntPtr hEngine, UInt32 id, float fWeight);
		SIMPLELPR_countryFromIdWeight_set _TALVOTOR_countryFromIdWeight_set;
		
		public int countryFromIdWeight_set(IntPtr hEngine, UInt32 id, float fWeight)
		{
			return _TALVOTOR_countryFromIdWeight_set(hEngine, id, fWeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_countryFromStringWeight_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String id, float fWeight);
		SIMPLELPR_countryFromStringWeight_set _TALVOTOR_countryFromStringWeight_set;
		
		/// <summary>
		/// Country weight setters and getters come in two forms, one taking a numeric id and one
		/// taking a UTF-16 string id.
		/// </summary>
		public int countryFromStringWeight_set(IntPtr hEngine, String id, float fWeight)
		{
			return _TALVOTOR_countryFromStringWeight_set(hEngine, id, fWeight);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_realizeCountryWeights(IntPtr hEngine);
		SIMPLELPR_realizeCountryWeights _TALVOTOR_realizeCountryWeights;
		
		public int realizeCountryWeights(IntPtr hEngine)
		{
			return _TALVOTOR_realizeCountryWeights(hEngine);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_lastError_get(IntPtr hEngine, UInt32 bClear);
		SIMPLELPR_lastError_get _TALVOTOR_lastError_get;
		
		/// <summary>
		/// bClear is forwarded as a 32-bit value, and the returned handle comes back unconverted.
		/// </summary>
		public IntPtr lastError_get(IntPtr hEngine, UInt32 bClear)
		{
			return _TALVOTOR_lastError_get(hEngine, bClear);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_createProcessor(IntPtr hEngine);
		SIMPLELPR_createProcessor _TALVOTOR_createProcessor;
		
		public IntPtr createProcessor(IntPtr hEngine)
		{
			return _TALVOTOR_createProcessor(hEngine);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_productKeyFromFile_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String productKeyPath);
		SIMPLELPR_productKeyFromFile_set _TALVOTOR_productKeyFromFile_set;
		
		public int productKeyFromFile_set(IntPtr hEngine, String productKeyPath)
		{
			return _TALVOTOR_productKeyFromFile_set(hEngine, productKeyPath);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, UInt32 keySize);
		SIMPLELPR_productKeyFromBuffer_set _TALVOTOR_productKeyFromBuffer_set;
		
		/// <summary>
		/// Passes a raw pointer and byte count. The caller owns the key memory and must keep it
		/// valid until this call returns.
		/// </summary>
		public int productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, UInt32 keySize)
		{
			return _TALVOTOR_productKeyFromBuffer_set(hEngine, key, keySize);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate int SIMPLELPR_versionNumber_get(IntPtr hEngine, [MarshalAs(UnmanagedType.Struct)] out TALVOTOR_VersionNumber pVersion);
		SIMPLELPR_versionNumber_get _TALVOTOR_versionNumber_get;
		
		public int versionNumber_get(IntPtr hEngine, out TALVOTOR_VersionNumber pVersion)
		{
			return _TALVOTOR_versionNumber_get(hEngine, out pVersion);
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Setup();
		SIMPLELPR_Setup _TALVOTOR_Setup;
		
		/// <summary>
		/// Takes no handle and returns the native result as a raw pointer.
		/// </summary>
		public IntPtr Setup()
		{
			return _TALVOTOR_Setup();
		}
	}
}
