/*
 * Runs a tray-backed status window that publishes LlServer over an IPC remoting channel and polls
 * shared static fields in Util to answer commands and print reports. A 10 ms WinForms timer calls
 * CheckRunLl. That method reads the command in Util.cServer and its parameter in Util.cSerPar,
 * writes the answer to Util.cResponse and clears the command. A print request puts a file path
 * into the oRaport label, whose TextChanged handler presses DoIt; oDoIt_Click hands the path to
 * RunRaport through Util.cFileXml. Setting Util.lServer to false makes the next tick close the
 * window, which unloads the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;

namespace ZaldaRex
{
    public class Status : Form
    {
        private NotifyIcon trayIcon;
        private LlServer oServer = null;
        private System.Windows.Forms.Timer oTimer;
        /// <summary>
        /// Current phase; CheckRunLl only starts a queued report file while this is Waiting.
        /// </summary>
        private WorkStatus oStatus;
        private List<string> aMsg = new List<string>();
        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label oCmd;
        private System.Windows.Forms.Button oDoIt;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label oRaport;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label oInfo;

        public Status()
        {
            InitializeComponent();
            BuildNotifyIconInstance();
            // Set before the timer starts, because CheckRunLl closes the window on any tick that
            // finds it false.
            Util.lServer = true;
            Util.SaveLog("Start Gartevik LlServer ipc://" + Util.GetIpcChannel() + "/LlPrint");
            IpcServerChannel oChann = new IpcServerChannel(Util.GetIpcChannel());
            // The channel named by Util.GetIpcChannel is registered before the service type, with
            // Util.lSecure passed as the ensure-security flag.
            ChannelServices.RegisterChannel(oChann, Util.lSecure);
            // Publishes LlServer under the object URI LlPrint, the address logged above.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(LlServer), "LlPrint", WellKnownObjectMode.Singleton);
            oServer = new LlServer();
            oServer.Cmd("StartLl");
            oServer.Ikona = this.trayIcon;
            // Zegar okna: obsługa w wątku okna, jedno wywołanie naraz
            oTimer = new System.Windows.Forms.Timer { Interval = 10 };
            oTimer.Tick += (s, e) => CheckRunLl(null);
            oTimer.Start();
            this.FormClosed += new FormClosedEventHandler(Status_FormClosed);
            oStatus = WorkStatus.Waiting;
            oCmd.Text = "";
            oRaport.Text = "";
            oInfo.Text = "";
            this.DispStatus("Initialize");
            this.Location = new Point(10, 10);
            this.StartPosition = FormStartPosition.Manual;
            // DoIt stays disabled until a report path is shown in oRaport.
            this.oDoIt.Enabled = false;

        }

        /// <summary>
        /// Shows oStatus in the Command label and logs the change with cWhere as its origin. Update
        /// repaints at once, because the steps that follow may keep the UI thread busy.
        /// </summary>
        private void DispStatus(string cWhere)
        {
            if (oStatus == WorkStatus.Initializing)
                oCmd.Text = "Initializing";
            else if (oStatus == WorkStatus.Waiting)
                oCmd.Text = "Waiting";
            else if (oStatus == WorkStatus.Working)
                oCmd.Text = "Working";
            else if (oStatus == WorkStatus.Ending)
                oCmd.Text = "Endding";
            oCmd.Update();
            Util.SaveLog("Status changed : " + oCmd.Text + " /" + cWhere + "/");
        }

        /// <summary>
        /// Prints the report whose path is in Util.cFileXml, so that field must be set first;
        /// oDoIt_Click does this. The tray icon and tooltip show printing, then done or error.
        /// </summary>
        private void RunRaport()
        {
            this.oStatus = WorkStatus.Working;
            this.DispStatus("RunRaport:" + Util.cFileXml);
            this.trayIcon.Icon = ZaldaRex.Properties.Resources.server_print;
            this.trayIcon.Text = "Drukuję ...";

            RaportLl raportLl = new RaportLl("S", Util.cFileXml);

            raportLl.lDesigner = this.oServer.lDesigner;
            // An empty Hwnd means no Hwnd command has been received, and the report gets no window
            // handle.
            if (oServer.Hwnd != "")
            {
                raportLl.SetRaport("Hwnd", oServer.Hwnd);
            }
            raportLl.DoIt(false);
            // Error flag, message and job number are copied onto oServer so they outlive this
            // local RaportLl.
            oServer.lErr = raportLl.lErr;
            oServer.cErr = raportLl.cErr;
            oServer.nJob = raportLl.nJob;
            if (!raportLl.lErr)
            {
                // The XML file is deleted only after a successful run and only when the report
                // asks for it; on error it is kept.
                if (raportLl.lDel)
                    Util.DeleteFile(Util.cFileXml);
                this.trayIcon.Icon = ZaldaRex.Properties.Resources.server;
                this.trayIcon.Text = "Gartevik List&Label server #1";
            }
            else
            {
                this.trayIcon.Icon = ZaldaRex.Properties.Resources.server_error;
                this.trayIcon.Text = "Błąd drukowania raportu. Szczegóły ZaldaRex.Log";
            }
            Util.cFileXml = "";
            this.oStatus = WorkStatus.Waiting;
            this.DispStatus("RunRaport");
        }

        /// <summary>
        /// Order matters: shutdown first, then a pending command, then a queued XML file; at most
        /// one of the three is handled per tick.
        /// </summary>
        private void CheckRunLl(Object state)
        {
            if (!Util.lServer)
            {
                oStatus = WorkStatus.Ending;
                DispStatus("CheckRun");
                oTimer.Dispose();
                this.Close();
            }
            else if (Util.cServer != "")
            {
                // Each command branch clears cServer and cSerPar so it runs once, and leaves its
                // answer in cResponse.
                if (Util.cServer == "Hello")
                {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = oServer.Ver();
                }
                else if (Util.cServer == "Stop")
                {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "Death";
                    // Only the flag changes here; the next tick takes the shutdown branch,
                    // disposes the timer and closes the window.
                    Util.lServer = false;
                }
                else if (Util.cServer == "Bye")
                {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "SeeYou";
                }
                else if (Util.cServer == "Hwnd")
                {
                    // Example: Hwnd with parameter 1234 stores 1234 on oServer and answers
                    // Ok:1234; RunRaport then passes it to each report.
                    oServer.Hwnd = Util.cSerPar;
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "Ok:" + oServer.Hwnd;
                }
                else if (Util.cServer == "Status")
                {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    // If oStatus is none of these three, cResponse keeps its previous value.
                    if (oStatus == WorkStatus.Waiting)
                        Util.cResponse = "Waiting";
                    else if (oStatus == WorkStatus.Working)
                        Util.cResponse = "Working";
                    else if (oStatus == WorkStatus.Ending)
                        Util.cResponse = "Ending";
                }
                else if (Util.cServer == "Print")
                {
                    Util.SaveLog("Server get raport job : " + Util.cSerPar);
                    oStatus = WorkStatus.Working;
                    this.DispStatus("Print");
                    string cPlik = Util.cSerPar;
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "Ok";
                    // Assigning the text raises oRaport_TextChanged right away, and that handler
                    // presses DoIt, so printing can start inside this assignment.
                    this.oRaport.Text = cPlik;
                    this.oRaport.Update();
                    Util.cFileXml = "";
                    this.oDoIt.Enabled = true;
                }
            }
            else if (Util.cFileXml != "" && oStatus == WorkStatus.Waiting)
            {
                oStatus = WorkStatus.Working;
                DispStatus("FileXml");
                this.oRaport.Text = Util.cFileXml;
                this.oRaport.Update();
                Util.cFileXml = "";
                this.oDoIt.Enabled = true;
            }
        }

        private void Status_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unloads the server once and hides the tray icon so it doesn't stay in the
            // notification area after exit.
            if (this.oServer != null)
            {
                this.oServer.UnLoadLl();
                this.oServer = null;
            }
            Util.SaveLog("Stop Gartevik LlServer");
            this.trayIcon.Visible = false;
        }

        private void BuildNotifyIconInstance()
        {
            this.trayIcon = new NotifyIcon()
            {
                Text = "Gartevik List&Label server",
                Icon = ZaldaRex.Properties.Resources.server
            };
            this.trayIcon.Visible = true;
        }

        private void ServerContext_ThreadExit(object sender, EventArgs e)
        {
            if (this.oServer != null)
            {
                this.oServer.UnLoadLl();
                this.oServer = null;
            }
            Util.SaveLog("Stop Gartevik LlServer");
            this.trayIcon.Visible = false;
        }

        private void oDoIt_Click(object sender, EventArgs e)
        {
            this.oInfo.Text += "Click;";
            Util.SaveLog("Server start raport");
            // RunRaport reads the path from Util.cFileXml, not from the label.
            Util.cFileXml = oRaport.Text;
            this.RunRaport();
            // Clearing the label raises TextChanged with empty text, which the handler ignores, so
            // no second run starts.
            oRaport.Text = "";
            Util.cFileXml = "";
            Util.SaveLog("Server stop raport");
            this.oDoIt.Enabled = false;
        }

        private void oRaport_TextChanged(object sender, EventArgs e)
        {
            // Empty text, as set after each run, is ignored.
            if (this.oRaport.Text != "")
            {
                this.oInfo.Text += "Ch;";
                // cWhere is fixed to C, so the last branch runs and the button is pressed instead
                // of printing here.
                string cWhere = "C";
                if (cWhere == "R")
                {
                    Util.SaveLog("Server start raport");
                    Util.cFileXml = oRaport.Text;
                    this.RunRaport();
                    oRaport.Text = "";
                    Util.cFileXml = "";
                    Util.SaveLog("Server stop raport");
                    this.oDoIt.Enabled = false;
                }
                else if (cWhere == "N")
                {
                    return;
                }
                else
                {
                    // PerformClick raises Click only when the button can be selected, so it is
                    // enabled first.
                    this.oDoIt.Enabled = true;
                    this.oInfo.Text += "Ev;";
                    // DoEvents lets queued messages run, timer ticks included; oStatus is already
                    // Working, so CheckRunLl won't take another queued file, but it may still
                    // answer commands.
                    Application.DoEvents();
                    this.oInfo.Text += "Cl;";
                    this.oDoIt.PerformClick();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fixed tool-window layout with three label pairs and the DoIt button; oRaport's
        /// TextChanged handler, wired here, is what starts printing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Status));
            this.label1 = new System.Windows.Forms.Label();
            this.oCmd = new System.Windows.Forms.Label();
            this.oDoIt = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.oRaport = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.oInfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Command";
            // 
            // oCmd
            // 
            this.oCmd.AutoSize = true;
            this.oCmd.Location = new System.Drawing.Point(73, 13);
            this.oCmd.Name = "oCmd";
            this.oCmd.Size = new System.Drawing.Size(34, 13);
            this.oCmd.TabIndex = 1;
            this.oCmd.Text = "cCmd";
            // 
            // oDoIt
            // 
            this.oDoIt.Location = new System.Drawing.Point(16, 86);
            this.oDoIt.Name = "oDoIt";
            this.oDoIt.Size = new System.Drawing.Size(75, 23);
            this.oDoIt.TabIndex = 2;
            this.oDoIt.Text = "DoIt";
            this.oDoIt.UseVisualStyleBackColor = true;
            this.oDoIt.Click += new System.EventHandler(this.oDoIt_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Raport";
            // 
            // oRaport
            // 
            this.oRaport.AutoSize = true;
            this.oRaport.Location = new System.Drawing.Point(73, 34);
            this.oRaport.Name = "oRaport";
            this.oRaport.Size = new System.Drawing.Size(45, 13);
            this.oRaport.TabIndex = 4;
            this.oRaport.Text = "cRaport";
            this.oRaport.TextChanged += new System.EventHandler(this.oRaport_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 55);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(25, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Info";
            // 
            // oInfo
            // 
            this.oInfo.AutoSize = true;
            this.oInfo.Location = new System.Drawing.Point(76, 55);
            this.oInfo.Name = "oInfo";
            this.oInfo.Size = new System.Drawing.Size(31, 13);
            this.oInfo.TabIndex = 6;
            this.oInfo.Text = "cInfo";
            // 
            // Status
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(419, 121);
            this.Controls.Add(this.oInfo);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.oRaport);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.oDoIt);
            this.Controls.Add(this.oCmd);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Status";
            this.Text = "Serwer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
