/*
 * Drives a wrapper object through one shared instance of this class: setup and shutdown, running
 * and building task lists, reading signature info, listing certificates and Base64 encoding. Most
 * methods pass their arguments to the wrapper and show the returned text in a message box. When a
 * result path is given, they also write that text to the file before returning it. InitializeSDK
 * records whether setup succeeded, and FinalizeSDK clears that record. ListCertificates also cuts
 * the returned list into one string per certificate.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SDKWrapperNET
{
    class WrapperApiTests
    {
        /// <summary>
        /// Holds the instance handed out by Instance; it stays null until the first access.
        /// </summary>
        private static WrapperApiTests instance;
        private SzafirSDKWrapper wrapper;
        /// <summary>
        /// Result of the latest InitializeSDK call, set back to false by FinalizeSDK.
        /// </summary>
        private bool initialized;

        private WrapperApiTests()
        {
            // The wrapper is fetched once per instance, so callers reaching it through Instance
            // and WRAPPER all share the object fetched here.
            this.wrapper = SzafirSDKWrapper.getWrapper();
        }

        public static WrapperApiTests Instance
        {
            get
            {
                // The instance is created on the first get, and later gets return that same
                // object.
                if (instance == null)
                {
                    instance = new WrapperApiTests();
                }
                return instance;
            }
        }

        public SzafirSDKWrapper WRAPPER
        {
            get { return this.wrapper; }
        }

        public String ShowVersion()
        {
            // getVersion is called once for the dialog and again for the return value.
            MessageBox.Show("SDKWrapper Version = " + this.wrapper.getVersion(), "SDKWrapper Version");
            return this.wrapper.getVersion();
        }

        public bool InitializeSDK(String jvmDllFilePath, String settingsFilePath, bool initWithXmlString, bool silent)
        {
            // With initWithXmlString the settings file is read here and its text passed in;
            // otherwise the path itself is passed.
            if (initWithXmlString)
            {
                String settings = File.ReadAllText(settingsFilePath);
                initialized = this.wrapper.initializeXml(jvmDllFilePath, settings);
            }
            else
            {
                this.initialized = wrapper.initialize(jvmDllFilePath, settingsFilePath);
            }

            // silent only hides the result dialog; the outcome is still stored and returned.
            if (!silent)
            {
                MessageBox.Show("SDK Initialization: " + (initialized ? "SUCCESS" : "FAILURE"), "SDK Init");
            }

            return this.initialized;
        }

        public int FinalizeSDK()
        {
            // The flag is cleared whatever finalize returns, that return code goes back to the
            // caller unchanged, and the dialog is always shown.
            int ret = this.wrapper.finalize();
            this.initialized = false;

            MessageBox.Show("SDK Finalized!!!");

            return ret;
        }

        public String DoTaskList(String taskList, String resultFilePath)
        {
            String responseXml = wrapper.doTaskList(taskList);
            // On a null response the last error message is shown first, but the response dialog
            // and the file write below still run.
            if (responseXml == null)
            {
                MessageBox.Show(this.wrapper.getLastErrorMessage());
            }
            MessageBox.Show(responseXml, "RESULT: doTaskList");

            // A null resultFilePath skips saving; the same rule holds in each method below that
            // takes one.
            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, responseXml);
            }

            return responseXml;
        }

        public String DoTaskListFromFile(String taskListFilePath, String resultFilePath)
        {
            String responseXml = this.wrapper.doTaskListFromFile(taskListFilePath);
            MessageBox.Show(responseXml, "RESULT: doTaskListFromFile");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, responseXml);
            }

            return responseXml;
        }

        public String DoTaskListNoWindow(String taskList, String resultFilePath)
        {
            String responseXml = this.wrapper.doTaskListNoWindow(taskList);
            MessageBox.Show(responseXml, "RESULT: doTaskListNoWindow");
            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, responseXml);
            }

            return responseXml;
        }

        public String DoTaskListNoWindow1PIN(String taskList, String pin, String resultFilePath)
        {
            // This method and the next use overloads of doTaskListNoWindow that take one PIN, or
            // sigPin and tssPin.
            String responseXml = this.wrapper.doTaskListNoWindow(taskList, pin);
            MessageBox.Show(responseXml, "RESULT: doTaskListNoWindow + 1PIN");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, responseXml);
            }

            return responseXml;
        }

        public String DoTaskListNoWindow2PIN(String taskList, String sigPin, String tssPin, String resultFilePath)
        {
            String responseXml = this.wrapper.doTaskListNoWindow(taskList, sigPin, tssPin);
            MessageBox.Show(responseXml, "RESULT: doTaskListNoWindow + 2PIN");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, responseXml);
            }

            return responseXml;
        }

        public String GetTaskList(String makeTaskList, String resultFilePath)
        {
            String tasklist = this.wrapper.getTaskList(makeTaskList);
            MessageBox.Show(tasklist, "TASKLIST FROM MAKETASKLIST STRING");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, tasklist);
            }

            return tasklist;
        }

        public String GetTaskListFromFile(String makeTasksFilePath, String resultFilePath)
        {
            String tasklist = this.wrapper.getTaskListFromFile(makeTasksFilePath);
            MessageBox.Show(tasklist, "TASKLIST FROM MAKETASKLIST FILE");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, tasklist);
            }

            return tasklist;
        }

        public String GetSignatureInfo(String signatureFilePath, String resultFilePath)
        {
            // Signature info is fetched twice: once from the file path, which is the result that
            // gets saved, and once from the file's bytes, which is the result that is returned.
            String sigInfo = this.wrapper.getSignatureInfo(signatureFilePath, false);
            MessageBox.Show(sigInfo, "SIGNATURE INFO FROM FILE");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, sigInfo);
            }

            // The whole signature file is read into memory for the byte-buffer overload.
            byte[] sigBuffer = File.ReadAllBytes(signatureFilePath);
            sigInfo = this.wrapper.getSignatureInfo(sigBuffer, false);
            MessageBox.Show(sigInfo, "SIGNATURE INFO FROM BYTE BUFFER");

            return sigInfo;
        }

        public String[] ListCertificates(String certType, String resultFilePath)
        {
            String certListStr = this.wrapper.listCertificates(certType);

            MessageBox.Show(certListStr, "CERTIFICATES LIST");

            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, certListStr);
            }

            String CERT_LIST_START_STR = "<CertificateList>";
            String CERT_LIST_END_STR = "</CertificateList>";
            String CERT_END_STR = "</Certificate>";
            // A list without its opening tag (an empty <CertificateList/>, or no result) has no certificates.
            if (certListStr == null || certListStr.IndexOf(CERT_LIST_START_STR) < 0)
                return new String[0];

            // Expects a closing tag after the opening one; if it is missing, itemsStop is -1, the
            // length goes negative and Substring throws.
            int itemsStart = certListStr.IndexOf(CERT_LIST_START_STR) + CERT_LIST_START_STR.Length;
            int itemsStop = certListStr.IndexOf(CERT_LIST_END_STR, itemsStart);

            // Trim drops trailing whitespace, so the text ends right at the last end tag.
            String certsString = certListStr.Substring(itemsStart, itemsStop - itemsStart).Trim();

            // For "<CertificateList><Certificate>A</Certificate>
            // <Certificate>B</Certificate></CertificateList>", the split yields "<Certificate>A",
            // " <Certificate>B" and an empty tail that RemoveEmptyEntries drops.
            String[] arr = certsString.Split(new String[] { CERT_END_STR }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arr.Length; i++) {
                // Split removed every end tag, so it is put back after trimming leading
                // whitespace, turning " <Certificate>B" into "<Certificate>B</Certificate>".
                arr[i] = arr[i].TrimStart() + CERT_END_STR;
            }

            return arr;
        }

        public String EncodeBase64(String plainText, String resultFilePath)
        {
            // plainText goes to the wrapper unchanged, and the encoded result follows the same
            // show-then-save pattern.
            String base64Str = this.wrapper.encodeBase64(plainText);

            MessageBox.Show(base64Str, "ENCODED BASE64");
            if (resultFilePath != null)
            {
                File.WriteAllText(resultFilePath, base64Str);
            }

            return base64Str;
        }
    }
}
