/*
 * Exposes the native wrapper library at the fixed sdk_wrapper64 path through the same abstract
 * SzafirSDKWrapper members as the sdk_wrapper binding. Each public override passes its arguments
 * unchanged to a private extern and returns the native result without any checks of its own. Its
 * exported symbol names differ from those in the sdk_wrapper binding, so each class binds only
 * against the exports of its own library. Apart from the cached instance there is no managed
 * state, so the order of initialize, task-list calls and finalize is governed by the native
 * library.
 */
using System;
using System.Runtime.InteropServices;

namespace SDKWrapperNET
{
    /// <summary>
    /// The private constructor means the only way to obtain an object is Instance, and the internal
    /// modifier limits the type to this assembly.
    /// </summary>
    internal class SzafirSDKWrapper64 : SzafirSDKWrapper
    {
        /// <summary>
        /// Holds the one shared instance. It is null until Instance is first read.
        /// </summary>
        private static SzafirSDKWrapper64 instance = null;

        private SzafirSDKWrapper64()
        {
        }

        /// <summary>
        /// Lazily builds the object on first access and then returns the same reference every time,
        /// so every caller talks to one wrapper.
        /// </summary>
        public static SzafirSDKWrapper64 Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SzafirSDKWrapper64();
                }
                return instance;
            }
        }

        #region "IMPORT FROM WRAPPER SDK DLL"

        /// <summary>
        /// All imports below load from the absolute sdk_wrapper64 path and name exact exported
        /// symbols. If the file is missing or a symbol does not match character for character, the
        /// first call throws DllNotFoundException or EntryPointNotFoundException. SetLastError
        /// keeps the Win32 error code for Marshal.GetLastWin32Error. This import yields a raw
        /// pointer that getLastErrorMessage turns into text.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getLastErrorMessage@@YAPEB_WXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr _getLastErrorMessage();

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getVersion@@YAPEB_WXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr _getVersion();

        /// <summary>
        /// This overload and the next share one managed name but target different exports, chosen
        /// by argument count. The default bool marshalling treats the native result as a 4-byte
        /// BOOL, where nonzero means true.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?initialize@@YAHPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initialize(string settingsFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?initialize@@YAHPEB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initialize(string jvmDllFilePath, string settingsFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?initializeXml@@YAHPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initializeXml(string settingsXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?initializeXml@@YAHPEB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _initializeXml(string jvmDllFilePath, string settingsXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?finalize@@YAHXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern int _finalize();

        /// <summary>
        /// An LPWStr return is read as null-terminated UTF-16 and converted by the marshaller.
        /// String arguments marshal under CharSet.Auto, which is Unicode on current Windows.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getTaskList@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getTaskList(string makeTaskListXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getTaskListFromFile@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getTaskListFromFile(string makeTaskListFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?doTaskListFromFile@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListFromFile(string taskListFilePath);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?doTaskList@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskList(string taskListXml);

        /// <summary>
        /// These are three separate bindings, for one, two and three strings. Each carries its own
        /// symbol because the native overloads export under different names.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPEB_WPEB_W0@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml, string password);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?doTaskListNoWindow@@YAPEB_WPEB_W00@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _doTaskListNoWindow(string taskListXml, string sigPassword, string tssPassword);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?encodeBase64@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _encodeBase64(string dataToEncode);

        /// <summary>
        /// The enum is passed as its underlying integer value, so its numbering has to match what
        /// the native side expects.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?setPreviewMode@@YAXW4PreviewMode@@@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern void _setPreviewMode(SzafirSDKWrapper.PreviewMode previewMode);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?setWindowDimension@@YAXHH@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern void _setWindowDimension(int width, int height);

        /// <summary>
        /// The byte array crosses as a pointer to its first element, and its length is sent as a
        /// separate int, since a bare pointer carries no size.
        /// </summary>
        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getSignatureInfo@@YAPEB_WPEBCH_N@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getSignatureInfo(byte[] sigBuffer, int sigBufferLen, bool exportData);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?getSignatureInfo@@YAPEB_WPEB_W_N@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _getSignatureInfo(string sigFile, bool exportData);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?listCertificates@@YAPEB_WPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _listCertificates(string certType);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?setSigningCertificate@@YAHPEB_W@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _setSigningCertificate(string certXml);

        [DllImport("C:\\SDK_WRAPPER_WORKDIR\\sdk_wrapper64\\sdk_wrapper.dll", EntryPoint = "?isCardInReader@@YAHXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool _isCardInReader();

        #endregion

        /// <summary>
        /// Marshal.PtrToStringAuto copies characters up to the terminating null and gives null for
        /// a zero pointer. The native memory is not released by this call.
        /// </summary>
        public override string getLastErrorMessage()
        {
            return Marshal.PtrToStringAuto(_getLastErrorMessage());
        }

        /// <summary>
        /// Uses the same pointer-to-string conversion as getLastErrorMessage.
        /// </summary>
        public override string getVersion()
        {
            return Marshal.PtrToStringAuto(_getVersion());
        }

        /// <summary>
        /// This form forwards jvmDllFilePath together with settingsFilePath to its own export. The
        /// next overload sends the settings path alone.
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
        /// Mirrors initialize, except that the settings arrive as the settingsXml text rather than
        /// as a file path.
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
        /// Forwards the native int result unchanged. Despite the name, this is not the C#
        /// destructor, which would be ~SzafirSDKWrapper64.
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
        /// Argument count selects which of the three native exports is called. A null sigPassword,
        /// tssPassword or password is sent as a null pointer.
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
        /// sigBuffer.Length is taken before the call, so a null buffer throws
        /// NullReferenceException without any native code running. A zero-length array passes
        /// length 0.
        /// </summary>
        public override string getSignatureInfo(byte[] sigBuffer, bool exportData)
        {
            return _getSignatureInfo(sigBuffer, sigBuffer.Length, exportData);
        }

        /// <summary>
        /// This overload takes a path to the signature file and goes through its own export rather
        /// than the buffer one.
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
        /// Returns the marshalled BOOL as is, where nonzero becomes true.
        /// </summary>
        public override bool isCardInReader()
        {
            return _isCardInReader();
        }
    }
}
