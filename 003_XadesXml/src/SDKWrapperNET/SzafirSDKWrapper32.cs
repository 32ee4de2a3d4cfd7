/*
 * Exposes the native wrapper library at the fixed sdk_wrapper path through the abstract
 * SzafirSDKWrapper members. Each public override passes its arguments unchanged to a private
 * extern declaration and returns the native result as is, with no checks of its own. Two overrides
 * read text through a raw pointer; the rest let the interop marshaller convert strings and
 * booleans. The class keeps no state besides the cached instance, so any order required between
 * initialize, the task-list calls and finalize is set by the native library alone.
 */
using System;
using System.Runtime.InteropServices;

namespace SDKWrapperNET
{
    /// <summary>
    /// Only code in this assembly can name this type, and it can get an object only through
    /// Instance, because the constructor is private.
    /// </summary>
    internal class SzafirSDKWrapper32 : SzafirSDKWrapper
    {
        /// <summary>
        /// Cached single instance. It stays null until Instance is first read.
        /// </summary>
        private static SzafirSDKWrapper32 instance = null;

        private SzafirSDKWrapper32()
        {
        }

        /// <summary>
        /// The first read creates the object, and every later read returns that same object, so all
        /// callers share one wrapper.
        /// </summary>
        public static SzafirSDKWrapper32 Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SzafirSDKWrapper32();
                }
                return instance;
            }
        }

        #region "IMPORT FROM WRAPPER SDK DLL"

        /// <summary>
        /// Every import names an absolute DLL path and an exact exported symbol. The library must
        /// sit at that path and export these names verbatim, or the first call to the import throws
        /// DllNotFoundException or EntryPointNotFoundException. SetLastError makes the runtime save
        /// the Win32 error code after each call for Marshal.GetLastWin32Error. This import returns
        /// a raw pointer rather than a string, and getLastErrorMessage reads the text from it.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getLastErrorMessage@@YAPB_WXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr _getLastErrorMessage();

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getVersion@@YAPB_WXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr _getVersion();

        /// <summary>
        /// This overload and the next share one C# name but bind to different native entries, and
        /// the argument count picks which export runs. A bool return is marshalled as a 4-byte
        /// Win32 BOOL, so any nonzero native result reads as true.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?initialize@@YAHPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initialize(string settingsFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?initialize@@YAHPB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initialize(string jvmDllFilePath, string settingsFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?initializeXml@@YAHPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initializeXml(string settingsXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?initializeXml@@YAHPB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initializeXml(string jvmDllFilePath, string settingsXml);
        
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?finalize@@YAHXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern int _finalize();

        /// <summary>
        /// A string result marked LPWStr is read as null-terminated UTF-16 text and turned into a
        /// managed string by the marshaller. String arguments use CharSet.Auto, which means Unicode
        /// on current Windows.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getTaskList@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getTaskList(string makeTaskListXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getTaskListFromFile@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getTaskListFromFile(string makeTaskListFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?doTaskListFromFile@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListFromFile(string taskListFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?doTaskList@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskList(string taskListXml);

        /// <summary>
        /// These are three bindings of one native function, taking one, two or three strings. Only
        /// the exported symbol differs, so each binding needs its own EntryPoint.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPB_WPB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml, string password);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPB_WPB_W00@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml, string sigPassword, string tssPassword);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?encodeBase64@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _encodeBase64(string dataToEncode);

        /// <summary>
        /// The enum crosses as its underlying integer, so its members must keep the numbering the
        /// native function expects.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?setPreviewMode@@YAXW4PreviewMode@@@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern void _setPreviewMode(SzafirSDKWrapper.PreviewMode previewMode);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?setWindowDimension@@YAXHH@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern void _setWindowDimension(int width, int height);

        /// <summary>
        /// The array goes across as a pointer to its first element, and the length travels as a
        /// separate int because the native side cannot learn it from the pointer.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getSignatureInfo@@YAPB_WPBCH_N@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getSignatureInfo(byte[] sigBuffer, int sigBufferLen, bool exportData);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?getSignatureInfo@@YAPB_WPB_W_N@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getSignatureInfo(string sigFile, bool exportData);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?listCertificates@@YAPB_WPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _listCertificates(string certType);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?setSigningCertificate@@YAHPB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _setSigningCertificate(string certXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper\\sdk_wrapper.dll", EntryPoint = "?isCardInReader@@YAHXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _isCardInReader();

        #endregion

        /// <summary>
        /// Marshal.PtrToStringAuto copies the text up to its terminating null and returns null when
        /// the native pointer is zero. It does not free the native buffer.
        /// </summary>
        public override string getLastErrorMessage()
        {
            return Marshal.PtrToStringAuto(_getLastErrorMessage());
        }

        /// <summary>
        /// Reads the version through the same pointer-to-string path as getLastErrorMessage.
        /// </summary>
        public override string getVersion()
        {
            return Marshal.PtrToStringAuto(_getVersion());
        }

        /// <summary>
        /// The two-argument form binds to the export that also takes jvmDllFilePath. The
        /// one-argument form below passes only settingsFilePath.
        /// </summary>
        public override bool initialize(string jvmDllFilePath, string settingsFilePath)
        {
            return _initialize(jvmDllFilePath, settingsFilePath);
        }

        public override bool initialize(string settingsFilePath)
        {
            return _initialize(settingsFilePath);
        }

        /// <summary>
        /// Works like initialize, but passes settingsXml as text instead of settingsFilePath, with
        /// the same optional jvmDllFilePath first.
        /// </summary>
        public override bool initializeXml(string jvmDllFilePath, string settingsXml)
        {
            return _initializeXml(jvmDllFilePath, settingsXml);
        }

        public override bool initializeXml(string settingsXml)
        {
            return _initializeXml(settingsXml);
        }

        /// <summary>
        /// Returns the native int unchanged. This is an ordinary override, not the C# destructor,
        /// which would be written ~SzafirSDKWrapper32.
        /// </summary>
        public override int finalize()
        {
            return _finalize();
        }

        public override string getTaskList(string makeTaskListXml)
        {
            return _getTaskList(makeTaskListXml);
        }

        public override string getTaskListFromFile(string makeTaskListFilePath)
        {
            return _getTaskListFromFile(makeTaskListFilePath);
        }

        public override string doTaskListFromFile(string taskListFilePath)
        {
            return _doTaskListFromFile(taskListFilePath);
        }

        public override string doTaskList(string taskListXml)
        {
            return _doTaskList(taskListXml);
        }

        /// <summary>
        /// The overload chosen by argument count decides which native export runs. A null password
        /// string is passed to the native side as a null pointer.
        /// </summary>
        public override string doTaskListNoWindow(string taskListXml, string password)
        {
            return _doTaskListNoWindow(taskListXml, password);
        }

        public override string doTaskListNoWindow(string taskListXml)
        {
            return _doTaskListNoWindow(taskListXml);
        }

        public override string doTaskListNoWindow(string taskListXml, string sigPassword, string tssPassword)
        {
            return _doTaskListNoWindow(taskListXml, sigPassword, tssPassword);
        }

        public override string encodeBase64(string dataToEncode)
        {
            return _encodeBase64(dataToEncode);
        }

        public override void setPreviewMode(SzafirSDKWrapper.PreviewMode previewMode)
        {
            _setPreviewMode(previewMode);
        }

        public override void setWindowDimension(int width, int height)
        {
            _setWindowDimension(width, height);
        }

        /// <summary>
        /// sigBuffer.Length is read before the native call, so a null buffer throws
        /// NullReferenceException here and never reaches native code. An empty array sends length
        /// 0.
        /// </summary>
        public override string getSignatureInfo(byte[] sigBuffer, bool exportData)
        {
            return _getSignatureInfo(sigBuffer, sigBuffer.Length, exportData);
        }

        /// <summary>
        /// This overload passes a file path instead of bytes and binds to a separate export.
        /// </summary>
        public override string getSignatureInfo(string sigFile, bool exportData)
        {
            return _getSignatureInfo(sigFile, exportData);
        }

        public override string listCertificates(string certType)
        {
            return _listCertificates(certType);
        }

        public override bool setSigningCertificate(string certXml)
        {
            return _setSigningCertificate(certXml);
        }

        /// <summary>
        /// Passes the native BOOL result straight through, so a nonzero value reads as true.
        /// </summary>
        public override bool isCardInReader()
        {
            return _isCardInReader();
        }
    }
}
