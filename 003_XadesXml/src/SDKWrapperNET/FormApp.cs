/*
 * Builds a Windows Forms test window that drives an SDK wrapper through a fixed run of signing and
 * verification calls. The constructor derives input, output and log paths under one fixed root. It
 * sends managed console output and the process's native standard handles to one log file. It also
 * fills the text boxes with default jvm.dll, settings, task list and PIN values. Execute
 * initializes the SDK through the WrapperApiTests singleton, runs each API test with its result
 * XML written to the logs directory, then loops over getSignatureInfo, and finalizes in a finally
 * block.
 */
namespace SDKWrapperNET
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Text;


    /// <summary>
    /// Window whose text boxes hold the paths and PINs read at click time, so edits made before
    /// pressing a button take effect on that run.
    /// </summary>
    public class FormApp : Form
    {
        /// <summary>
        /// Console writers captured before RedirectStdStreams replaces them with the log file
        /// writer.
        /// </summary>
        private System.IO.TextWriter _stdout;
        private System.IO.TextWriter _stderr;

        /// <summary>
        /// Root and derived directories, fixed in the constructor; inputDir supplies test files and
        /// logsDir receives every result XML plus the SDK output log.
        /// </summary>
        private string workDir;
        private string inputDir;
        private string outputDir;
        private string logsDir;
        private string sdkLogFile;

        /// <summary>
        /// Singleton shared by both button handlers, so initialization by one handler and
        /// finalization by the other act on the same instance.
        /// </summary>
        private WrapperApiTests wrapperApiTester;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button execute;
        private System.Windows.Forms.TextBox settingsTextBox;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button btnChooseSettings;
        private System.Windows.Forms.Label labelSettings;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TextBox makeTaskListTextBox;
        private System.Windows.Forms.TextBox taskListTextBox;
        private System.Windows.Forms.Label labelMakeTaskList;
        private System.Windows.Forms.Label labelTaskList;
        private System.Windows.Forms.Button btnChooseMakeTaskList;
        private System.Windows.Forms.Button btnChooseTaskList;
        private System.Windows.Forms.Label labelJvmDll;
        private System.Windows.Forms.TextBox jvmDllTextBox;
        private System.Windows.Forms.Button btnChooseJvmDll;
        private System.Windows.Forms.Button btn_IsCardInReader;
        private System.Windows.Forms.Label labelSigPIN;
        private System.Windows.Forms.TextBox sigPinTextBox;
        private System.Windows.Forms.TextBox tssPinTextBox;
        private System.Windows.Forms.Label labelTssPIN;

        public FormApp()
        {
            // Must run first: the lines below write into text boxes and the rich text box that
            // exist only after this call.
            InitializeComponent();

            workDir = @"C:\SDK_WRAPPER_WORKDIR";
            inputDir = Path.Combine(workDir, "input");
            outputDir = Path.Combine(workDir, "output");
            logsDir = Path.Combine(workDir, "logs");
            sdkLogFile = Path.Combine(logsDir, "sdk_stdout.log");
            // Redirection happens before SetAppInfo, so the log start line is written before any
            // SDK call; logsDir must already exist or the FileStream constructor throws.
            RedirectStdStreams(sdkLogFile);

            SetAppInfo();
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, giving " 64 bit" or " 32
            // bit" in the title.
            this.Text += String.Format(" {0} bit\n", IntPtr.Size * 8);

            //
            // STANDARDOWA lokalizacja jvm.dll instalowana automatycznie przez JRE
            //
            string jvmDll32 = @"c:\Program Files (x86)\Java\jdk1.8.0_40\jre\bin\client\jvm.dll";
            string jvmDll64 = @"c:\Program Files\Java\jdk1.8.0_40\jre\\bin\server\jvm.dll";
            // The 64-bit default points at the server VM and the 32-bit one at the client VM, the
            // same pairing SetAppInfo checks for in PATH.
            jvmDllTextBox.Text = SzafirSDKWrapper.is64() ? jvmDll64 : jvmDll32;

            //
            // Pełna ścieżka do setting.xml trzymającego kod SSL - wymagana od wersji 1.6
            //
            settingsTextBox.Text = SzafirSDKWrapper.is64() ? Path.Combine(workDir, "settings64.xml") : Path.Combine(workDir, "settings32.xml");

            // Default inputs; the PIN boxes are prefilled so the no-window PIN tests can run
            // without typing.
            makeTaskListTextBox.Text = Path.Combine(inputDir, "makeTaskList_XAdES_BES.xml");
            taskListTextBox.Text = Path.Combine(inputDir, "taskList_weryfikacja1.xml");
            sigPinTextBox.Text = "111111";
            tssPinTextBox.Text = "111111";

            wrapperApiTester = WrapperApiTests.Instance;
        }

        private void SetAppInfo()
        {
            richTextBox1.AppendText(newWrapperInfo());

            // TO PONIŻEJ POWTARZAMY W SKRÓCIE WIADOMOSCI Z funkcji newWrapperInfo()
            richTextBox1.AppendText(String.Format("PROGRAM MODE   => {0} bit\n", IntPtr.Size * 8));
            richTextBox1.AppendText(String.Format("CURRENT DIR    => {0}\n", System.IO.Directory.GetCurrentDirectory()));
            richTextBox1.AppendText(String.Format("WRAPPER PATH   => {0}\n", SzafirSDKWrapper.getSdkWrapperDll()));
            richTextBox1.AppendText(String.Format("SDK OUTPUT LOG => {0}\n", sdkLogFile));
            richTextBox1.AppendText(String.Format("%PATH%         => {0}\n\n", System.Environment.GetEnvironmentVariable("PATH")));

            // Reports whether PATH holds a Java entry matching the process bitness: 64-bit expects
            // "server" and 32-bit expects "client" somewhere after the first character of the
            // joined entries, so an empty result shows ERROR.
            string path = FindJavaEnvPath();
            bool isBit64 = SzafirSDKWrapper.is64();
            bool isOK = isBit64 ? (path.ToLower().IndexOf("server") > 0) : (path.ToLower().IndexOf("client") > 0);
            richTextBox1.AppendText(String.Format("jvm.dll in %PATH% => {0} [ {1} ]\n", FindJavaEnvPath(), isOK ? "OK" : "ERROR"));

        }

        /// <summary>
        /// Returns the PATH entries whose lowercase text contains "java" at index 1 or later,
        /// joined with ';', or an empty string when none match.
        /// </summary>
        private string FindJavaEnvPath()
        {
            string path = System.Environment.GetEnvironmentVariable("PATH");

            List<string> result = new List<string>();
            string[] components = path.Split(';');
            foreach (string component in components)
            {
                // IndexOf returns -1 when absent, and the > 0 test also rejects an entry that
                // starts with "java".
                if (component.ToLower().IndexOf("java") > 0)
                {
                    result.Add(component);
                }
            }
            return string.Join(";", result.ToArray());
        }

        /// <summary>
        /// Sends both managed and native output to one appended log file, so output written by
        /// native code through the standard handles and Console writes land together.
        /// </summary>
        private void RedirectStdStreams(string logFilePath)
        {
            _stdout = Console.Out;
            _stderr = Console.Error;

            // FileMode.Append creates the file if it is missing and keeps earlier runs' log lines.
            FileStream fileStream = new FileStream(logFilePath, FileMode.Append);
            IntPtr h = fileStream.SafeFileHandle.DangerousGetHandle();
            // SetStdHandle retargets the process-level output and error handles at the same file
            // handle, which Console.SetOut alone would not change.
            SzafirSDKWrapper.SetStdHandle(SzafirSDKWrapper.STD_OUTPUT_HANDLE, h);
            SzafirSDKWrapper.SetStdHandle(SzafirSDKWrapper.STD_ERROR_HANDLE, h);

            StreamWriter streamWriter = new StreamWriter(fileStream);
            // AutoFlush pushes each managed write straight to the stream, keeping it in step with
            // the native writes that share the file.
            streamWriter.AutoFlush = true;
            Console.SetOut(streamWriter);
            Console.SetError(streamWriter);

            Console.WriteLine("----[ LOG START: {0} ]--------------------------------------------------------------", DateTime.Now);

        }

        /// <summary>
        /// Runs the whole test sequence once; every step writes its result into logsDir, and any
        /// exception is shown in a message box instead of stopping the remaining cleanup.
        /// </summary>
        private void execute_Click(object sender, EventArgs e)
        {
            MessageBox.Show("START :-)", "SDK API TESTS");
            AppendToRichTextBox("\nSTART SDK API TESTS:\n");

            string resultMakeTaskList;
            
            try
            {
                // INITIALIZATION
                AppendToRichTextBox("wrapperApiTester.InitializeSDK\n");
                // A failed initialization returns early, but the finally block still runs, so
                // FinalizeSDK is called even then.
                if (!wrapperApiTester.InitializeSDK(jvmDllTextBox.Text, settingsTextBox.Text, true, false))
                {
                    return;
                }

                AppendToRichTextBox("wrapperApiTester.ShowVersion = " + wrapperApiTester.ShowVersion() + "\n");

                AppendToRichTextBox("wrapperApiTester.ListCertificates\n");
                wrapperApiTester.ListCertificates("ALL", Path.Combine(logsDir, "result_listCertificates.xml"));

                AppendToRichTextBox("wrapperApiTester.GetTaskListFromFile\n");
                // The task list read here is reused as input by DoTaskList, the three no-window
                // variants and EncodeBase64, so this call must come before them.
                resultMakeTaskList = wrapperApiTester.GetTaskListFromFile(makeTaskListTextBox.Text, Path.Combine(logsDir, "result_getTaskListFromFile.xml"));

                AppendToRichTextBox("wrapperApiTester.setWindowDimension\n");
                // Window size and preview mode are set on the wrapper before the windowed
                // DoTaskList calls that follow.
                wrapperApiTester.WRAPPER.setWindowDimension(1200, 800);
                AppendToRichTextBox("wrapperApiTester.setPreviewMode\n");
                wrapperApiTester.WRAPPER.setPreviewMode(SzafirSDKWrapper.PreviewMode.FORMATTED);

                AppendToRichTextBox("wrapperApiTester.DoTaskList\n");
                wrapperApiTester.DoTaskList(resultMakeTaskList, Path.Combine(logsDir, "result_doTaskList.xml"));

                AppendToRichTextBox("wrapperApiTester.DoTaskListFromFile\n");
                wrapperApiTester.DoTaskListFromFile(taskListTextBox.Text, Path.Combine(logsDir, "result_doTaskListFromFile.xml"));

                AppendToRichTextBox("wrapperApiTester.DoTaskListNoWindow\n");
                wrapperApiTester.DoTaskListNoWindow(resultMakeTaskList, Path.Combine(logsDir, "result_doTaskListNoWindow.xml"));

                AppendToRichTextBox("wrapperApiTester.DoTaskListNoWindow1 + sigPIN=" + sigPinTextBox.Text + "\n");
                wrapperApiTester.DoTaskListNoWindow1PIN(resultMakeTaskList, sigPinTextBox.Text, Path.Combine(logsDir, "result_doTaskListNoWindow_1PIN.xml"));

                AppendToRichTextBox("wrapperApiTester.DoTaskListNoWindow2 + sigPIN=" + sigPinTextBox.Text + ", tssPIN=" + tssPinTextBox.Text + "\n");
                wrapperApiTester.DoTaskListNoWindow2PIN(resultMakeTaskList, sigPinTextBox.Text, tssPinTextBox.Text, Path.Combine(logsDir, "result_doTaskListNoWindow_2PIN.xml"));

                AppendToRichTextBox("wrapperApiTester.GetSignatureInfo\n");
                wrapperApiTester.GetSignatureInfo(Path.Combine(inputDir, "plik_testowy1.txt.XAdES"), Path.Combine(logsDir, "result_getSignatureInfo1.xml"));

                AppendToRichTextBox("wrapperApiTester.EncodeBase64\n");
                wrapperApiTester.EncodeBase64(resultMakeTaskList, Path.Combine(logsDir, "result_encodeBase64.xml"));

                // SIKANIE
                AppendToRichTextBox("Stress_GetSignatureInfo\n");
                string[] signatures = {
                    Path.Combine(inputDir, "plik_testowy1.txt.XAdES"),
                    Path.Combine(inputDir, "plik_testowy2.txt.XAdES"),
                };
                // With 100 repeats and two files this makes 100 getSignatureInfo calls,
                // alternating between the two signatures.
                Stress_GetSignatureInfo(100, signatures);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

            }
            finally
            {
                // WRAPPER SAFE STOP
                AppendToRichTextBox("wrapperApiTester.FinalizeSDK\n");
                wrapperApiTester.FinalizeSDK();
            }
            
        }

        /// <summary>
        /// Each loop pass makes two calls on one file, first by path and then by its bytes, and
        /// advances cnt by 2. For repeats 100, cnt takes 1, 3, …, 99: 50 passes and 100 calls. For
        /// an odd count such as 5, cnt takes 1, 3, 5: 3 passes and 6 calls.
        /// </summary>
        private void Stress_GetSignatureInfo(int repeats, string[] podpisy)
        {
            int pt = 0;
            for (int cnt = 1; cnt <= repeats; cnt += 2)
            {
                // pt++ modulo the array length cycles the files: pass 1 uses the first, pass 2 the
                // second, pass 3 the first again.
                string path = podpisy[pt++ % podpisy.Length];
                string result = wrapperApiTester.WRAPPER.getSignatureInfo(path, false);
                AppendToRichTextBox(cnt.ToString() + ". SIGNATURE INFO FROM FILE: " + Path.GetFileName(path) + ". BYTES = " + result.Length + "\n");

                // The same file read fully into memory exercises the byte-array overload; its log
                // line is numbered cnt+1 so the two calls of a pass get consecutive numbers.
                result = wrapperApiTester.WRAPPER.getSignatureInfo(File.ReadAllBytes(path), false);
                AppendToRichTextBox((cnt + 1).ToString() + ". SIGNATURE INFO FROM BYTE ARRAY: " + Path.GetFileName(path) + ". BYTES = " + result.Length + "\n");
            }
            MessageBox.Show(repeats.ToString() + " GetSignatureInfo repetitons COMPLETED", "STRESS: GetSignatureInfo");
        }

        /// <summary>
        /// Appends to the read-only log box and scrolls to the caret, so the latest progress line
        /// stays in view during long runs.
        /// </summary>
        private void AppendToRichTextBox(string text)
        {
            richTextBox1.AppendText(text);
            richTextBox1.ScrollToCaret();
        }

        private void btnChooseJvmDll_Click(object sender, EventArgs e)
        {
            // Opens the dialog in the folder of the current path; the box changes only when the
            // user confirms with OK.
            openFileDialog1.InitialDirectory = Path.GetDirectoryName(jvmDllTextBox.Text);
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                jvmDllTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void btnChooseSetts_Click(object sender, EventArgs e)
        {
            openFileDialog1.InitialDirectory = Path.GetDirectoryName(settingsTextBox.Text);
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                settingsTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void btnChooseMTL_Click(object sender, EventArgs e)
        {
            openFileDialog1.InitialDirectory = Path.GetDirectoryName(makeTaskListTextBox.Text);
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                makeTaskListTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void btnChooseTL_Click(object sender, EventArgs e)
        {
            openFileDialog1.InitialDirectory = Path.GetDirectoryName(taskListTextBox.Text);

            if (openFileDialog1.ShowDialog() == DialogResult.OK){
                taskListTextBox.Text = openFileDialog1.FileName;
            }
        }

        /// <summary>
        /// Returns a fixed notice, shown first in the log box, saying that initialization with a
        /// full jvm.dll path does not need jvm.dll's folder on PATH.
        /// </summary>
        public string newWrapperInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("############################################# UWAGA!!! #############################################");
            sb.AppendLine(" SDKWrapper od wersji 1.6.000 dodaje inicjalizację za pomocą pełnej ścieżki do jvm.dll");
            sb.AppendLine("     SDKWrapper.initialize(string jvmDllFilePath, string settingsFilePath)");
            sb.AppendLine(" INICJALIZACJA PEŁNĄ ŚCIEŻKĄ NIE WYMAGA DODAWANIA LOKALIZACJI JVM.DLL DO ZMIENNEJ SYSTEMOWEJ PATH");
            sb.AppendLine("####################################################################################################");
            sb.AppendLine();
            return sb.ToString();
        }

        private void btn_IsCardInReader_Click(object sender, EventArgs e)
        {
            // Initializes with the last flag true, where execute_Click passes false, and on
            // failure writes nothing to the log box.
            if (!wrapperApiTester.InitializeSDK(jvmDllTextBox.Text, settingsTextBox.Text, true, true))
            {
                return;
            }
            AppendToRichTextBox("wrapperApiTester.IsCardInReader = " + wrapperApiTester.WRAPPER.isCardInReader().ToString() + "\n");
        }

        /// <summary>
        /// Disposes the designer container when called from Dispose() rather than a finalizer, then
        /// lets the base form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places every control, wires the Click handlers, and suspends layout until
        /// all controls are added so the form lays out once.
        /// </summary>
        private void InitializeComponent()
        {
            this.execute = new System.Windows.Forms.Button();
            this.settingsTextBox = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.btnChooseSettings = new System.Windows.Forms.Button();
            this.labelSettings = new System.Windows.Forms.Label();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.makeTaskListTextBox = new System.Windows.Forms.TextBox();
            this.taskListTextBox = new System.Windows.Forms.TextBox();
            this.labelMakeTaskList = new System.Windows.Forms.Label();
            this.labelTaskList = new System.Windows.Forms.Label();
            this.btnChooseMakeTaskList = new System.Windows.Forms.Button();
            this.btnChooseTaskList = new System.Windows.Forms.Button();
            this.labelJvmDll = new System.Windows.Forms.Label();
            this.jvmDllTextBox = new System.Windows.Forms.TextBox();
            this.btnChooseJvmDll = new System.Windows.Forms.Button();
            this.btn_IsCardInReader = new System.Windows.Forms.Button();
            this.labelSigPIN = new System.Windows.Forms.Label();
            this.sigPinTextBox = new System.Windows.Forms.TextBox();
            this.tssPinTextBox = new System.Windows.Forms.TextBox();
            this.labelTssPIN = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // execute
            // 
            this.execute.Location = new System.Drawing.Point(9, 507);
            this.execute.Name = "execute";
            this.execute.Size = new System.Drawing.Size(143, 41);
            this.execute.TabIndex = 0;
            this.execute.Text = "Execute";
            this.execute.UseVisualStyleBackColor = true;
            this.execute.Click += new System.EventHandler(this.execute_Click);
            // 
            // settingsTextBox
            // 
            this.settingsTextBox.Location = new System.Drawing.Point(9, 337);
            this.settingsTextBox.Name = "settingsTextBox";
            this.settingsTextBox.Size = new System.Drawing.Size(470, 20);
            this.settingsTextBox.TabIndex = 1;
            // 
            // btnChooseSettings
            // 
            this.btnChooseSettings.Location = new System.Drawing.Point(485, 337);
            this.btnChooseSettings.Name = "btnChooseSettings";
            this.btnChooseSettings.Size = new System.Drawing.Size(29, 20);
            this.btnChooseSettings.TabIndex = 2;
            this.btnChooseSettings.Text = "...";
            this.btnChooseSettings.UseVisualStyleBackColor = true;
            this.btnChooseSettings.Click += new System.EventHandler(this.btnChooseSetts_Click);
            // 
            // labelSettings
            // 
            this.labelSettings.AutoSize = true;
            this.labelSettings.Location = new System.Drawing.Point(9, 321);
            this.labelSettings.Name = "labelSettings";
            this.labelSettings.Size = new System.Drawing.Size(85, 13);
            this.labelSettings.TabIndex = 3;
            this.labelSettings.Text = "Settings file path";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.richTextBox1.Location = new System.Drawing.Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(801, 254);
            this.richTextBox1.TabIndex = 8;
            this.richTextBox1.Text = "";
            // 
            // makeTaskListTextBox
            // 
            this.makeTaskListTextBox.Location = new System.Drawing.Point(9, 376);
            this.makeTaskListTextBox.Name = "makeTaskListTextBox";
            this.makeTaskListTextBox.Size = new System.Drawing.Size(470, 20);
            this.makeTaskListTextBox.TabIndex = 9;
            // 
            // taskListTextBox
            // 
            this.taskListTextBox.Location = new System.Drawing.Point(9, 416);
            this.taskListTextBox.Name = "taskListTextBox";
            this.taskListTextBox.Size = new System.Drawing.Size(470, 20);
            this.taskListTextBox.TabIndex = 10;
            // 
            // labelMakeTaskList
            // 
            this.labelMakeTaskList.AutoSize = true;
            this.labelMakeTaskList.Location = new System.Drawing.Point(9, 360);
            this.labelMakeTaskList.Name = "labelMakeTaskList";
            this.labelMakeTaskList.Size = new System.Drawing.Size(74, 13);
            this.labelMakeTaskList.TabIndex = 11;
            this.labelMakeTaskList.Text = "MakeTaskList";
            // 
            // labelTaskList
            // 
            this.labelTaskList.AutoSize = true;
            this.labelTaskList.Location = new System.Drawing.Point(9, 399);
            this.labelTaskList.Name = "labelTaskList";
            this.labelTaskList.Size = new System.Drawing.Size(47, 13);
            this.labelTaskList.TabIndex = 12;
            this.labelTaskList.Text = "TaskList";
            // 
            // btnChooseMakeTaskList
            // 
            this.btnChooseMakeTaskList.Location = new System.Drawing.Point(485, 376);
            this.btnChooseMakeTaskList.Name = "btnChooseMakeTaskList";
            this.btnChooseMakeTaskList.Size = new System.Drawing.Size(29, 20);
            this.btnChooseMakeTaskList.TabIndex = 13;
            this.btnChooseMakeTaskList.Text = "...";
            this.btnChooseMakeTaskList.UseVisualStyleBackColor = true;
            this.btnChooseMakeTaskList.Click += new System.EventHandler(this.btnChooseMTL_Click);
            // 
            // btnChooseTaskList
            // 
            this.btnChooseTaskList.Location = new System.Drawing.Point(485, 415);
            this.btnChooseTaskList.Name = "btnChooseTaskList";
            this.btnChooseTaskList.Size = new System.Drawing.Size(29, 20);
            this.btnChooseTaskList.TabIndex = 14;
            this.btnChooseTaskList.Text = "...";
            this.btnChooseTaskList.UseVisualStyleBackColor = true;
            this.btnChooseTaskList.Click += new System.EventHandler(this.btnChooseTL_Click);
            // 
            // labelJvmDll
            // 
            this.labelJvmDll.AutoSize = true;
            this.labelJvmDll.Location = new System.Drawing.Point(9, 282);
            this.labelJvmDll.Name = "labelJvmDll";
            this.labelJvmDll.Size = new System.Drawing.Size(79, 13);
            this.labelJvmDll.TabIndex = 15;
            this.labelJvmDll.Text = "Jvm.dll file path";
            // 
            // jvmDllTextBox
            // 
            this.jvmDllTextBox.Location = new System.Drawing.Point(9, 298);
            this.jvmDllTextBox.Name = "jvmDllTextBox";
            this.jvmDllTextBox.Size = new System.Drawing.Size(470, 20);
            this.jvmDllTextBox.TabIndex = 16;
            // 
            // btnChooseJvmDll
            // 
            this.btnChooseJvmDll.Location = new System.Drawing.Point(485, 298);
            this.btnChooseJvmDll.Name = "btnChooseJvmDll";
            this.btnChooseJvmDll.Size = new System.Drawing.Size(29, 20);
            this.btnChooseJvmDll.TabIndex = 17;
            this.btnChooseJvmDll.Text = "...";
            this.btnChooseJvmDll.UseVisualStyleBackColor = true;
            this.btnChooseJvmDll.Click += new System.EventHandler(this.btnChooseJvmDll_Click);
            // 
            // btn_IsCardInReader
            // 
            this.btn_IsCardInReader.Location = new System.Drawing.Point(158, 507);
            this.btn_IsCardInReader.Name = "btn_IsCardInReader";
            this.btn_IsCardInReader.Size = new System.Drawing.Size(143, 41);
            this.btn_IsCardInReader.TabIndex = 18;
            this.btn_IsCardInReader.Text = "isCardInReader?";
            this.btn_IsCardInReader.UseVisualStyleBackColor = true;
            this.btn_IsCardInReader.Click += new System.EventHandler(this.btn_IsCardInReader_Click);
            // 
            // labelSigPIN
            // 
            this.labelSigPIN.AutoSize = true;
            this.labelSigPIN.Location = new System.Drawing.Point(12, 439);
            this.labelSigPIN.Name = "labelSigPIN";
            this.labelSigPIN.Size = new System.Drawing.Size(43, 13);
            this.labelSigPIN.TabIndex = 19;
            this.labelSigPIN.Text = "Sig PIN";
            // 
            // sigPinTextBox
            // 
            this.sigPinTextBox.Location = new System.Drawing.Point(9, 455);
            this.sigPinTextBox.Name = "sigPinTextBox";
            this.sigPinTextBox.Size = new System.Drawing.Size(85, 20);
            this.sigPinTextBox.TabIndex = 20;
            // 
            // tssPinTextBox
            // 
            this.tssPinTextBox.Location = new System.Drawing.Point(100, 455);
            this.tssPinTextBox.Name = "tssPinTextBox";
            this.tssPinTextBox.Size = new System.Drawing.Size(85, 20);
            this.tssPinTextBox.TabIndex = 21;
            // 
            // labelTssPIN
            // 
            this.labelTssPIN.AutoSize = true;
            this.labelTssPIN.Location = new System.Drawing.Point(100, 439);
            this.labelTssPIN.Name = "labelTssPIN";
            this.labelTssPIN.Size = new System.Drawing.Size(45, 13);
            this.labelTssPIN.TabIndex = 22;
            this.labelTssPIN.Text = "Tss PIN";
            // 
            // FormApp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(825, 560);
            this.Controls.Add(this.labelTssPIN);
            this.Controls.Add(this.tssPinTextBox);
            this.Controls.Add(this.sigPinTextBox);
            this.Controls.Add(this.labelSigPIN);
            this.Controls.Add(this.btn_IsCardInReader);
            this.Controls.Add(this.btnChooseJvmDll);
            this.Controls.Add(this.jvmDllTextBox);
            this.Controls.Add(this.labelJvmDll);
            this.Controls.Add(this.btnChooseTaskList);
            this.Controls.Add(this.btnChooseMakeTaskList);
            this.Controls.Add(this.labelTaskList);
            this.Controls.Add(this.labelMakeTaskList);
            this.Controls.Add(this.taskListTextBox);
            this.Controls.Add(this.makeTaskListTextBox);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.labelSettings);
            this.Controls.Add(this.btnChooseSettings);
            this.Controls.Add(this.settingsTextBox);
            this.Controls.Add(this.execute);
            this.Name = "FormApp";
            this.Text = "SdkWrapperNET";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
