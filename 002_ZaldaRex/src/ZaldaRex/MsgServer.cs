/*
 * Offers the same remoting surface as LlServer but prints nothing itself. Cmd turns a report path
 * into a conversation over the shared Util fields: it sends Hello, the window handle and a Print
 * request, polls Status once a second until the reply stops being Working, and finally sends Bye.
 * Each Message call writes the request to Util.cServer and Util.cSerPar. It then waits up to about
 * 3 seconds for Util.cServer to be cleared and up to about 3 more for Util.cResponse to be filled,
 * and takes and clears the response.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZaldaRex
{
    class MsgServer : MarshalByRefObject
    {
        public string cErr = "";
        public string Hwnd = "";
        public bool lErr = false;
        public int nJob = 0;
        public bool lDesigner = false;
        //****************************************************************************************      
        private string ServMode()
        {
            // Mode S with Start is Server, mode S otherwise is Client, and anything else is
            // unknown; the text is used only in error log lines.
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
        public string Message(string cMessage)
        {
            string cResponse = "";
            try
            {
                Util.cServer = cMessage;
                Util.cSerPar = "";
                int i = 60;
                while (Util.cServer != "" && i > 0 )
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                // Unlike LlServer.Message, this second wait blocks until a reply arrives or 60
                // polls of 50 ms pass. On timeout the empty string is returned.
                i = 60;
                while (Util.cResponse == "" && i > 0)
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                cResponse = Util.cResponse;
                Util.cResponse = "";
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
                Util.cSerPar = cParam;
                int i = 60;
                while (Util.cServer != "" && i > 0)
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                i = 60;
                while (Util.cResponse == "" && i > 0)
                {
                    i--;
                    System.Threading.Thread.Sleep(50);
                }
                cResponse = Util.cResponse;
                Util.cResponse = "";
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
            // Errors are reset first, so every command other than a refused print reports success.
            lErr = false;
            cErr = "";
            if (cCmd == "Stop")
            {
                Util.lServer = false;
            }
            else if (cCmd == "StartLl")
            {
                // noop
            }
            else if (cCmd != "")
            {
                // Replies to Hello and Hwnd are not checked; only the Print reply decides whether
                // the job was accepted.
                Message("Hello");
                Message("Hwnd", Hwnd);
                // Any reply other than Ok, including an empty one after a timeout, marks the
                // server as busy and returns before any status polling.
                if (Message("Print", cCmd) != "Ok")
                {
                    lErr = true;
                    cErr = "Serwer zajęty : " + cCmd;
                    return;
                }
                // Status is first asked after one second and then once a second. Any reply other
                // than Working, including an empty reply after a timeout, ends the wait.
                System.Threading.Thread.Sleep(1000);
                string cRes = Message("Status");
                while (cRes == "Working")
                {
                    System.Threading.Thread.Sleep(1000);
                    cRes = Message("Status");
                }
                Message("Bye");
            }
        }
    }
}
