/*
 * Declares as abstract methods the operations both bitness-specific wrappers must offer, so
 * callers work only through the base type that getWrapper returns.
 */
using System;
using System.Runtime.InteropServices;

namespace SDKWrapperNET
{
    /// <summary>
    /// Wspólna podstawa opakowań natywnego sdk_wrapper.dll (32- i 64-bitowego): wybór właściwego
    /// opakowania według bitowości procesu i przekierowanie standardowych strumieni procesu.
    /// </summary>
    public abstract class SzafirSDKWrapper
    {
        /// <summary>
        /// Standard Win32 handle identifiers for stdout and stderr, passed to SetStdHandle.
        /// </summary>
        public const int STD_OUTPUT_HANDLE = -11;
        public const int STD_ERROR_HANDLE = -12;

        /// <summary>
        /// Only one mode is defined, so FORMATTED is the sole valid argument to setPreviewMode.
        /// </summary>
        public enum PreviewMode
        {
            FORMATTED
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetStdHandle(int nStdHandle, IntPtr hHandle);

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this tests the current
        /// process, not the operating system.
        /// </summary>
        public static bool is64()
        {
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// The native DLL must match the process bitness, so each case points to its own fixed
        /// folder.
        /// </summary>
        public static string getSdkWrapperDll()
        {
            return is64() ? @"C:\SDK_WRAPPER_WORKDIR\sdk_wrapper64\sdk_wrapper.dll" : @"C:\SDK_WRAPPER_WORKDIR\sdk_wrapper\sdk_wrapper.dll";
        }

        public static SzafirSDKWrapper getWrapper()
        {
            return is64() ? (SzafirSDKWrapper)SzafirSDKWrapper64.Instance : SzafirSDKWrapper32.Instance;
        }

        public abstract string getLastErrorMessage();
        public abstract string getVersion();
        /// <summary>
        /// Overloads without jvmDllFilePath take only the settings; the Xml variants take the
        /// settings as an XML string rather than a file path.
        /// </summary>
        public abstract bool initialize(string jvmDllFilePath, string settingsFilePath);
        public abstract bool initialize(string settingsFilePath);
        public abstract bool initializeXml(string jvmDllFilePath, string settingsXml);
        public abstract bool initializeXml(string settingsXml);
        /// <summary>
        /// Lower-case finalize is an ordinary method, not a C# finalizer, and must be called
        /// explicitly.
        /// </summary>
        public abstract int finalize();
        public abstract string getTaskList(string makeTaskListXml);
        public abstract string getTaskListFromFile(string makeTaskListFilePath);
        public abstract string doTaskListFromFile(string taskListFilePath);
        public abstract string doTaskList(string taskListXml);
        public abstract string doTaskListNoWindow(string taskListXml, string password);
        public abstract string doTaskListNoWindow(string taskListXml);
        /// <summary>
        /// These overloads differ only in how many passwords they pass along with the task list
        /// XML.
        /// </summary>
        public abstract string doTaskListNoWindow(string taskListXml, string sigPassword, string tssPassword);
        public abstract string encodeBase64(string dataToEncode);
        public abstract void setPreviewMode(PreviewMode previewMode);
        public abstract void setWindowDimension(int width, int height);
        public abstract string getSignatureInfo(byte[] sigBuffer, bool exportData);
        public abstract string getSignatureInfo(string sigFile, bool exportData);
        public abstract string listCertificates(string certType);
        public abstract bool setSigningCertificate(string certXml);
        public abstract bool isCardInReader();
    }
}
