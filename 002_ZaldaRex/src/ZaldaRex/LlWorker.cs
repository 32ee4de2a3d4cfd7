/*
 * Runs print jobs on a thread of its own. DoWork creates and starts an LlServer, then polls a
 * command and parameter pair every 150 ms until RequestStop sets the stop flag. Other threads hand
 * in work through SetCommand and read progress through GetWorkStatus, so these shared fields are
 * volatile. A Print command passes the parameter, a file path, to a RaportLl, runs it, and copies
 * its error and job results onto the server. When the loop ends, the server is unloaded.
 */
using System;
using System.Windows.Forms;

namespace ZaldaRex {

    public class LlWorker {

        private volatile bool    _shouldStop;
        private volatile LlServer oServer;
        private volatile WorkStatus oStatus;
        private volatile string _cmd       = "";
        private volatile string _par       = "";

        public NotifyIcon trayIcon;

        /** Method Worker         */
        public void DoWork()     {

            // The server exists only from here to the end of DoWork. GetVer, SetHwnd and GetHwnd
            // dereference it, so they need the worker thread to have reached this line and not yet
            // finished.
            oServer = new LlServer();
            oServer.Cmd("StartLl");
            oStatus = WorkStatus.Waiting;
            while (!_shouldStop) {
                if( _cmd != "" ) {
                    // Any other non-empty command does nothing here and falls through to the clear
                    // below, which returns the worker to Waiting.
                    if( _cmd == "Print" ) {
                        oStatus = WorkStatus.Working;
                        bool lSave = false;
                        if( lSave ) {
                            Util.SaveLog("LlServer worker Print : " + _par);
                        }
                        try {
                            RaportLl oRap = new RaportLl("S", _par);

                            oRap.lDesigner = oServer.lDesigner;
                            // The window handle is passed to the report only when one has been
                            // set.
                            if( oServer.Hwnd != "" ) {
                                oRap.SetRaport("Hwnd",oServer.Hwnd);
                            }
                            oRap.trayIcon = trayIcon;
                            oRap.DoIt(false);

                            // The results go onto the shared server object, so they always reflect
                            // the latest job.
                            oServer.lErr = oRap.lErr;
                            oServer.cErr = oRap.cErr;
                            oServer.nJob = oRap.nJob;
                            if( lSave ) {
                                Util.SaveLog("LlServer worker cmd count : " + oRap.getRaport().GetCmd().Count.ToString());
                                foreach( Commands o in oRap.getRaport().GetCmd() ) {
                                    Util.SaveLog("LlServer worker cmd : " + o.Cmd + " : " + o.Name);    
                                    foreach( Variables v in o.Attr ) {
                                        Util.SaveLog("LlServer worker attr : " + v.Name + " (" + v.Typ + ") : " + v.Val.ToString());
                                    }
                                }
                            }
                            // The input file is deleted only when the report ended without error
                            // and its lDel flag is set. A failed job or an exception leaves the
                            // file in place.
                            if( oRap.lErr == false && oRap.lDel == true && lSave == false ) {
                                Util.DeleteFile(_par);
                            }
                            if( lSave ) {
                                Util.SaveLog("LlServer worker finish : " + (oRap.lErr ? "error" : "success"));
                            }
                        } catch( Exception e ) {
                            Util.SaveLog("LlServer worker error : " + e.Message);
                        }
                    }
                    // Cleared after the job, not before. A SetCommand arriving while a job runs is
                    // overwritten and lost, which is why ServerContext hands over a new job only
                    // while the status reads Waiting; Waiting is shown only after the clear, so a
                    // command set then is kept.
                    _cmd = "";
                    _par = "";
                    oStatus = WorkStatus.Waiting;
                }
                // This sleep sets both how soon a new command starts and how soon a stop request
                // is noticed.
                System.Threading.Thread.Sleep(150);
            }
            oStatus = WorkStatus.Ending;
            oServer.UnLoadLl();
            oServer = null;
        }

        public void RequestStop() {
            _shouldStop = true;
        }

        public void SetCommand(string cCmd) {
            // The parameter is cleared before the command is set, so a command without a parameter
            // never runs with a stale one.
            _par = "";
            _cmd = cCmd;
        }

        // The parameter is written first, so the worker never sees the command without it.
        public void SetCommand(string cCmd, string cPar) {
            _par = cPar;
            _cmd = cCmd;
        }

        public WorkStatus GetWorkStatus() {
            return oStatus;
        }

        public string GetVer() {
            return oServer.Ver();
        }

        public void SetHwnd(string cHwnd) {
            oServer.Hwnd = cHwnd;
        }
        public string GetHwnd() {
            return oServer.Hwnd;
        }
    }
}
