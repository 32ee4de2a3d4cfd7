/*
 * Exposes a print service over .NET Remoting. Its Cmd method does one of three things: it stops
 * the server loop, loads a Polish-language List & Label engine, or prints a report file given by
 * path through RaportLl. After a print it copies the error state and job number into public fields
 * for the caller. Progress is shown on an optional tray NotifyIcon, which is passed in as a plain
 * object. The Message overloads hand text to whatever polls the shared Util fields: they write
 * Util.cServer and Util.cSerPar, wait for Util.cServer to be cleared, then take and clear
 * Util.cResponse.
 */
using ZaldaRex.Properties;
using combit.ListLabel19;
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZaldaRex
{
    class LlServer : MarshalByRefObject
    {
		/// <summary>
		/// Engine created by LoadLl and disposed by UnLoadLl. It stays null until Cmd("StartLl")
		/// runs, and GetStatus reports that state as null.
		/// </summary>
		ListLabel oLl;
        /// <summary>
        /// Held as object and cast to NotifyIcon only inside SetIkona. While it is null, every icon
        /// update is skipped.
        /// </summary>
        public object Ikona; //lista NotifyIcon
        /// <summary>
        /// Result of the last Cmd call: cErr, lErr and nJob are copied from the report run, and Cmd
        /// resets lErr and cErr at its start.
        /// </summary>
        public string cErr = "";
        /// <summary>
        /// When not empty, Cmd passes it to each report as the Hwnd setting.
        /// </summary>
        public string Hwnd = "";
        public bool lErr = false;
        public int nJob = 0;
        /// <summary>
        /// Copied into each RaportLl that Cmd creates.
        /// </summary>
        public bool lDesigner = false;

        public string Ver()
        {
            string cStat = "LlServer 1.0";
            return cStat;
        }
 
        //****************************************************************************************      
        private string ServMode()
        {
            // Mode S with parameter Start gives Server, mode S with any other parameter gives
            // Client, and any other mode gives unknown. The text only prefixes log lines and the
            // status string.
            string cMode="unknown";
            if (Util.cMode == "S" && Util.cParam == "Start")
            {
                cMode = "Server";
            }
            else if (Util.cMode == "S")
            {
                cMode = "Client";
            }
            return cMode;
        }
        //****************************************************************************************      
        private void LoadLl()
        {
            // The tray shows the loading state while the engine is constructed and configured, and
            // switches back to normal once the options below are set. An exception in between
            // leaves the loading icon in place.
            SetIkona("L");
            oLl = new ListLabel(LlLanguage.Polish);
			oLl.IncrementalPreview = true;
            oLl.AutoShowPrintOptions = false;
            oLl.LicensingInfo = "<LICENSING_INFO>";

            // Options are set by raw numeric code through the core API rather than by named enum
            // members; each code is cast to LlOption and given 1 or 0.
            oLl.Core.LlSetOption((LlOption)20, 1);
            oLl.Core.LlSetOption((LlOption)11, 0);
            oLl.Core.LlSetOption((LlOption)8, 0);
            oLl.Core.LlSetOption((LlOption)19, 1);
            oLl.Core.LlSetOption((LlOption)41, 1);
            oLl.Core.LlSetOption((LlOption)33, 1);
            oLl.Core.LlSetOption((LlOption)100, 1);
            oLl.Core.LlSetOption((LlOption)31, 0);
            SetIkona("N");
        }

        public void UnLoadLl()
        {
            // Null-conditional, so calling it before StartLl does nothing.
            oLl?.Dispose();
        }

        private void SetIkona(string cStatus)
        {
            // Status codes are L loading, N normal, P printing and R error; any other code changes
            // nothing.
            if (Ikona != null)
            {
                NotifyIcon oIco = (NotifyIcon)Ikona;
                if (cStatus == "L") //Ładowanie Listy
                {
                    oIco.Icon = Resources.client;
                    oIco.Text = "Ładowanie biblioteki kreatora";
                }
                else if (cStatus == "N") //Normal
                {
                    oIco.Icon = Resources.server;
                    oIco.Text = "Gartevik List&Label server";
                }
                else if (cStatus == "P") //Printing...
                {
                    oIco.Icon = Resources.server_print;
                    oIco.Text = "Drukuję ...";
                }
                else if (cStatus == "R") //Error
                {
                    oIco.Icon = Resources.server_error;
                    oIco.Text = "Błąd drukowania raportu. Szczegóły ZaldaRex.Log";
                }
            }
        }

        public string GetStatus()
        {
            // Before the engine is loaded the result reads like "Server ? Ll : null"; afterwards
            // the engine's ToString text follows the colon.
            return ServMode() + " ? Ll : " + ((oLl == null) ? "null" : oLl.ToString());
        }

        public string Message(string cMessage)
        {
            string cResponse = "";
            try
            {
                Util.cServer = cMessage;
                Util.cSerPar = "";
                // Polls 60 times at 50 ms, so it waits at most about 3 seconds for the other side
                // to clear Util.cServer. The response is read whether or not that happened, and
                // this overload does not wait for Util.cResponse to become non-empty.
                int i = 60;
                while (Util.cServer != "" && i > 0)
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                cResponse = Util.cResponse;
                // Clearing the shared response keeps it from being returned again with the next
                // message.
                Util.cResponse = "";
                Util.SaveLog(ServMode() + " message : " + cMessage + " /" + cResponse + "/");
            }
            catch (Exception error)
            {
                Util.SaveLog(ServMode() + " setmessage : error : " + error.Message);
            }
            return cResponse;
        }
        //*************************************************************************
        public string Message(string cMessage, string cParam)
        {
            string cResponse = "";
            try
            {
                Util.cServer = cMessage;
                // Same handshake as the one-argument overload, but it also passes cParam through
                // Util.cSerPar, and the log line includes the parameter.
                Util.cSerPar = cParam;
                int i = 60;
                while (Util.cServer != "" && i > 0)
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                cResponse = Util.cResponse;
                Util.cResponse = "";
                Util.SaveLog(ServMode() + " message : " + cMessage + ", " + cParam + " /" + cResponse + "/");
             }
            catch (Exception error)
            {
                Util.SaveLog(ServMode() + " setmessage : error : " + error.Message);
            }
            return cResponse;
        }

        //**************************************************************************

        public void Cmd(string cCmd)
        {
            // Error state is reset first, so a Stop, StartLl or empty command reports no error
            // even after a failed print.
            lErr = false;
            cErr = "";
            Util.SaveLog(ServMode() + " runcmd : " + cCmd);
            if (cCmd == "Stop")
            {
                // Clearing this flag ends the polling loop in Server.ServerLl, which then unloads
                // the engine.
                Util.lServer = false;
            }
            else if (cCmd == "StartLl")
            {
                LoadLl();
            }
            else if (cCmd != "")
            {
                // Any other non-empty command is taken as the path of a report file; an empty
                // command is only logged.
                SetIkona("P");
                RaportLl theWyk = new RaportLl("S", cCmd);
                theWyk.lDesigner = lDesigner;
                if (Hwnd != "")
                {
                    theWyk.SetRaport("Hwnd", Hwnd);
                }
                // Passes false, the same flag Server.RunLl uses, while direct printing from
                // Program.Main passes true.
                theWyk.DoIt(false);
                lErr = theWyk.lErr;
                cErr = theWyk.cErr;
                nJob = theWyk.nJob;
                if (!theWyk.lErr)
                {
                    // The report file is deleted only after a run without error, and only when the
                    // report asks for it through lDel. A failed report file stays on disk and the
                    // tray switches to the error icon.
                    if (theWyk.lDel)
                    {
                        Util.DeleteFile(cCmd);
                    }
                    SetIkona("N");
                }
                else
                {
                    SetIkona("R");
                }
            }
        }
    }
}
