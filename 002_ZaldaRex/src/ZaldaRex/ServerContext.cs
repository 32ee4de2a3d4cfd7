using System; //EventArgs
using System.Collections.Generic;
using System.Windows.Forms; // NotifyIcon, ContextMenuStrip, ToolStripMenuItem, MenuItem
using System.ComponentModel; // IContainer
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZaldaRex {

    /// <summary>
    /// Tray application context that owns the IPC endpoint and the print worker thread. Requests
    /// and replies pass through static Util fields, and a timer callback reads them every 100 ms.
    /// </summary>
    public class ServerContext : ApplicationContext {
        private NotifyIcon trayIcon;
        /// <summary>
        /// aMsg, oServer and SomMethod are never assigned or called, so every
        /// oServer != null branch below falls through to the worker.
        /// </summary>
        private List<string> aMsg = new List<string>();
        private LlServer oServer;
        private System.Threading.Timer oTimer;
        private WorkStatus oStatus;
        private LlWorker workerObject = new LlWorker();
        private Thread workerThread;
        /// <summary>
        /// nLp is only incremented, never read.
        /// </summary>
        private int nLp;

        public ServerContext() {
            BuildNotifyIconInstance();
            Util.lServer = true;
            Util.SaveLog("Start Gartevik LlServer #2 ipc://" + Util.GetIpcChannel() + "/LlPrint");
            // The channel is registered before the service type, and both before the timer starts,
            // so the timer is already polling when the first client call lands.
            ChannelServices.RegisterChannel(new IpcServerChannel(Util.GetIpcChannel()),Util.lSecure);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(MsgServer),
                                    "LlPrint",
                                    WellKnownObjectMode.Singleton);
            // The callback runs on thread-pool threads, not the UI thread. A slow callback can
            // overlap the next tick, since nothing here serializes them.
            oTimer = new System.Threading.Timer(CheckRunLl, null, 10, 100);
            this.ThreadExit += ServerContext_ThreadExit;

            workerThread = new Thread(workerObject.DoWork);
            // The worker runs as STA because the reporting engine is used from that thread.
            workerThread.SetApartmentState(ApartmentState.STA);
            // Start working asynchronously in another thread
            workerThread.Start();
            // oStatus is this class's own copy of the worker status. It is set to Working here
            // before the worker itself reports it, so a second print request is not dispatched in
            // the gap.
            oStatus = WorkStatus.Waiting;
            trayIcon.BalloonTipText = "System gotowy do wydruku....";
        }

        private void SomMethod(string cArg) {
            Util.SaveLog("Stat : " + Thread.CurrentThread.GetApartmentState().ToString() + " : "  + Thread.CurrentThread.ManagedThreadId.ToString() + ", RunSome : " + cArg);
        }

        /// <summary>
        /// A single command is handled per tick. The request is read from Util.cServer with its
        /// argument in Util.cSerPar, and the answer goes to Util.cResponse. Clearing cServer marks
        /// the request as consumed.
        /// </summary>
        private void CheckRunLl(object State) {
            // Util.lServer going false is the shutdown signal. Disposing the timer stops further
            // ticks, and ExitThread raises ThreadExit, which stops and joins the worker.
            if( !Util.lServer ) {
                oStatus = WorkStatus.Ending;
                oTimer.Dispose();    
                Util.SaveLog("End Server Ll");
                ExitThread();
                Application.Exit(); // Mono: ExitThread z wątku timera nie kończy pętli komunikatów
                return;
            }
            // Pending commands take priority over job dispatch. The else branch runs only on ticks
            // with no command waiting.
            if( Util.cServer != "" ) {
                if( Util.cServer == "Hello" ) {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    if( oServer != null ) {
                        Util.cResponse = oServer.Ver();
                    } else {
                        // Calls into the worker's LlServer, which exists only while DoWork is
                        // running.
                        Util.cResponse = workerObject.GetVer();
                    }
                    return;
                }
                if( Util.cServer == "Bye" ) {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "SeeYou";
                    return;
                }

                if( Util.cServer == "Hwnd" ) {
                    if( oServer != null ) {
                        oServer.Hwnd = Util.cSerPar;
                    } else {
                        workerObject.SetHwnd(Util.cSerPar);
                    }
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = "Ok" + (oServer != null ? ":" + oServer.Hwnd : ":" + workerObject.GetHwnd());
                    return;
                }

                // Reports this class's copy of the status, which can lag the worker's real state
                // by up to one tick.
                if( Util.cServer == "Status" ) {
                    Util.cServer = "";
                    Util.cSerPar = "";
                    if( oStatus == WorkStatus.Waiting ) {
                        Util.cResponse = "Waiting";
                        return;
                    }
                    if( oStatus == WorkStatus.Working ) {
                        Util.cResponse = "Working";
                        return;
                    }
                    if( oStatus == WorkStatus.Ending ) {
                        Util.cResponse = "Ending";
                        return;
                    }
                    // Any other status value leaves cResponse untouched.
                    return;
                }
                // Print queues the file path and answers Ok at once. The job starts on a later
                // tick; while one path waits in the queue, another Print is answered Busy.
                if( Util.cServer == "Print" ) {
                    bool lWolne = Util.cFileXml == "";
                    if( lWolne ) {
                        Util.cFileXml = Util.cSerPar;
                    }
                    Util.cServer = "";
                    Util.cSerPar = "";
                    Util.cResponse = lWolne ? "Ok" : "Busy";
                    return;
                }
            } else {
                // A queued job is handed over only when the status is Waiting, so requests are
                // never passed to the worker while it is busy. The path stays in cFileXml until
                // then.
                if( Util.cFileXml != "" && oStatus == WorkStatus.Waiting ) {
                    oStatus = WorkStatus.Working;
                    trayIcon.Icon = Properties.Resources.server_print;
                    trayIcon.Text = "Drukuję ...";
                    trayIcon.BalloonTipText = "Uruchomiono zadanie wydruku";
                    trayIcon.ShowBalloonTip(1000);
                    // The worker receives the tray icon so the report can show progress in it.
                    workerObject.trayIcon = trayIcon;
                    workerObject.SetCommand("Print",Util.cFileXml);
              
                    Util.cFileXml = "";
                    return;
                }

                int nT = nLp++;
                // Picks up changes from the worker. The icon is restored only when the worker
                // reports it has gone back to Waiting.
                if( workerObject.GetWorkStatus() != oStatus ) {
                    oStatus = workerObject.GetWorkStatus();
                    if( oStatus == WorkStatus.Waiting ) {
                        trayIcon.Icon = Properties.Resources.server;
                        trayIcon.Text = "Gartevik List&Label server";
                    }
                }
            }
        }
        /// <summary>
        /// Runs on ExitThread. RequestStop plus Join blocks until the current print job finishes
        /// and DoWork unloads the engine, so shutdown can wait for a long job.
        /// </summary>
        private void ServerContext_ThreadExit(object sender, EventArgs e)
        {
            if (workerObject != null)
            {
                // Signal the WorkerObject to stop. DoWork and Join waits until WorkerObject says it's done
                workerObject.RequestStop();

                // Use the Join method to block the current thread until the object's thread terminates.
                workerThread.Join();

                // Cleanup
                workerObject = null;
                workerThread = null;
            }
            if (oServer != null)
            {
                oServer.UnLoadLl();
                oServer = null;
            }
            Util.SaveLog("Stop Gartevik LlServer");
            // Hides the icon so it does not stay in the tray after the process ends.
            trayIcon.Visible = false;
        }

        #region Create / Destroy

        private void BuildNotifyIconInstance() {
            trayIcon = new NotifyIcon() {
                Text = "Gartevik List&Label server",
                Icon = Properties.Resources.server
            };
            trayIcon.BalloonTipTitle = trayIcon.Text;
            trayIcon.Visible = true;
        }

        /// <summary>
        /// Same shutdown sequence as ServerContext_ThreadExit, followed by Application.Exit. It is
        /// not attached to any menu or event.
        /// </summary>
        private void Exit(object sender, EventArgs e) {
            if (workerObject != null)
            {
                // Signal the WorkerObject to stop. DoWork and Join waits until WorkerObject says it's done
                workerObject.RequestStop();

                // Use the Join method to block the current thread until the object's thread terminates.
                workerThread.Join();

                // Cleanup
                workerObject = null;
                workerThread = null;
            }

            if (oServer != null)
            {
                oServer.UnLoadLl();
                oServer = null;
            }

            Util.SaveLog("Stop Gartevik LlServer");
            trayIcon.Visible = false;
            Application.Exit();
        }

        #endregion

    }
}
