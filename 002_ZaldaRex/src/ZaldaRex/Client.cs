using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZaldaRex
{
    /// <summary>
    /// Talks to the printing service over a local IPC channel and copies its results into public
    /// fields for the caller.
    /// </summary>
    class Client
    {
        public bool lErr;
        public string cErr = "";
        public int nJob;
        public string Hwnd = "";
        public bool lDesigner;
        public string cMsg = "";
        public List<string> aMsg = new List<string>();

        public void ClientCmd(string cCmd)
        {
            IpcClientChannel chan = new IpcClientChannel();
            try
            {
                ChannelServices.RegisterChannel(chan, Util.lSecure);
                MsgServer obj = (MsgServer)Activator.GetObject(typeof(MsgServer), "ipc://" + Util.GetIpcChannel() + "/LlPrint");

                Util.SaveLog("Client sendcmd : " + Util.cMode + ":" + Util.cParam);
                obj.Hwnd = Hwnd;
                obj.lDesigner = lDesigner;
                obj.Cmd(cCmd);
                lErr = obj.lErr;
                cErr = obj.cErr;
                // The prefix is always added, so cErr is never empty after a successful call, even
                // when the service reports no error.
                cErr = "Error : /" + cErr;
                nJob = obj.nJob;
                ChannelServices.UnregisterChannel(chan);
            }
            catch (Exception e)
            {
                // A failed call leaves no channel registered.
                if (Array.IndexOf(ChannelServices.RegisteredChannels, chan) >= 0)
                    ChannelServices.UnregisterChannel(chan);
                Util.SaveLog("Client error : / " + e.Message);
                lErr = true;
                cErr = "Client error : /" + e.Message;
            }
        }

        /// <summary>
        /// Builds aMsg as a transcript of every request and reply, cleared on each call.
        /// </summary>
        public void ClientMsg(string cCmd)
        {
            aMsg.Clear();
            aMsg.Add("Messages:");
            IpcClientChannel chan = new IpcClientChannel();
            try
            {
                ChannelServices.RegisterChannel(chan, Util.lSecure);
                LlServer obj = (LlServer)Activator.GetObject(typeof(LlServer), "ipc://" + Util.GetIpcChannel() + "/LlPrint");

                Util.SaveLog("Client sendcmd #2 : " + Util.cMode + ":" + Util.cParam);
                aMsg.Add("Status");
                string xCmd = obj.Message("Status");
                // The service is driven only when it reports "Waiting"; any other status leaves
                // aMsg with just the header and "Status".
                if (xCmd == "Waiting")
                {
                    if (cCmd == "Stop")
                    {
                        aMsg.Add("Stop");
                        aMsg.Add(obj.Message("Stop"));

                    }
                    else
                    {
                        aMsg.Add(xCmd);

                        aMsg.Add("SetHwnd:" + Hwnd);
                        aMsg.Add(obj.Message("Hwnd", Hwnd));

                        aMsg.Add("Print:" + cCmd);

                        aMsg.Add(obj.Message("Print", cCmd));

                        string xStatus = obj.Message("Status");
                        // Polls once a second with no upper limit, so this blocks for as long as
                        // the service keeps answering "Working".
                        while (xStatus == "Working")
                        {
                            System.Threading.Thread.Sleep(1000);
                            xStatus = obj.Message("Status");
                            if (xStatus != "Working")
                            {
                                aMsg.Add("Not working ....");
                                Util.SaveLog("Get not working");
                            }
                        }


                        // "Bye" is sent only after the status has left "Working".
                        aMsg.Add("Bye");
                        aMsg.Add(obj.Message("Bye"));
                    }
                }
                ChannelServices.UnregisterChannel(chan);
            }
            catch (Exception e)
            {
                if (Array.IndexOf(ChannelServices.RegisteredChannels, chan) >= 0)
                    ChannelServices.UnregisterChannel(chan);
                Util.SaveLog("Client error : / " + e.Message);
                lErr = true;
                cErr = "Client error : /" + e.Message;
            }
        }
    }
}
