/*
 * Sends print commands to a server process over an IPC remoting channel at the "LlPrint" endpoint,
 * in two ways. ClientCmd gets a proxy to a MsgServer, copies Hwnd and lDesigner onto it, runs one
 * command and copies back the server's error state and job number. ClientMsg talks to an LlServer
 * through string messages instead. It checks the status, then either stops the server or sends the
 * window handle and a print command, polls until the work ends and says goodbye. Both methods
 * register a fresh channel for the call and turn a thrown exception into lErr and cErr.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZaldaRex
{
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
                // Util.lSecure is passed as the ensureSecurity flag, so it decides whether the
                // channel asks for a secured connection.
                ChannelServices.RegisterChannel(chan, Util.lSecure);
                // GetObject only builds a proxy; an unreachable server is first noticed when a
                // member is set or called below, and lands in the catch block.
                MsgServer oServer = (MsgServer)Activator.GetObject(typeof(MsgServer), "ipc://" + Util.GetIpcChannel() + "/LlPrint");

                Util.SaveLog("Client sendcmd : " + Util.cMode + ":" + Util.cParam);
                oServer.Hwnd = Hwnd;
                oServer.lDesigner = lDesigner;
                oServer.Cmd(cCmd);
                lErr = oServer.lErr;
                cErr = oServer.cErr;
                // The prefix is added whatever lErr holds, so callers should test lErr rather than
                // whether cErr is empty.
                cErr = "Error : /" + cErr;
                nJob = oServer.nJob;
            }
            catch (Exception e)
            {
                Util.SaveLog("Client error : / " + e.Message);
                lErr = true;
                cErr = "Client error : /" + e.Message;
            }
            finally
            {
                // Whether the call succeeded or failed, no channel stays registered.
                if (Array.IndexOf(ChannelServices.RegisteredChannels, chan) >= 0)
                    ChannelServices.UnregisterChannel(chan);
            }
        }

        public void ClientMsg(string cCmd)
        {
            // The log is rebuilt on each call. After the header, entries mostly alternate between
            // the label of a request and the server's reply.
            aMsg.Clear();
            aMsg.Add("Messages:");
            IpcClientChannel chan = new IpcClientChannel();
            try
            {
                ChannelServices.RegisterChannel(chan, Util.lSecure);
                LlServer oServer = (LlServer)Activator.GetObject(typeof(LlServer), "ipc://" + Util.GetIpcChannel() + "/LlPrint");

                Util.SaveLog("Client sendcmd #2 : " + Util.cMode + ":" + Util.cParam);
                aMsg.Add("Status");
                string xCmd = oServer.Message("Status");
                // Any status other than "Waiting" leaves aMsg holding only the header and
                // "Status", and sends nothing further.
                if (xCmd == "Waiting")
                {
                    if (cCmd == "Stop")
                    {
                        aMsg.Add("Stop");
                        aMsg.Add(oServer.Message("Stop"));

                    }
                    else
                    {
                        aMsg.Add(xCmd);

                        aMsg.Add("SetHwnd:" + Hwnd);
                        aMsg.Add(oServer.Message("Hwnd", Hwnd));

                        aMsg.Add("Print:" + cCmd);

                        aMsg.Add(oServer.Message("Print", cCmd));

                        string xStatus = oServer.Message("Status");
                        // Polls once a second. For the replies Working, Working, Done the loop
                        // sleeps twice and then ends. If the server keeps answering "Working",
                        // this loop does not end.
                        while (xStatus == "Working")
                        {
                            System.Threading.Thread.Sleep(1000);
                            xStatus = oServer.Message("Status");
                            // True only on the poll that ends the loop, so the note is added at
                            // most once.
                            if (xStatus != "Working")
                            {
                                aMsg.Add("Not working ....");
                                Util.SaveLog("Get not working");
                            }
                        }


                        aMsg.Add("Bye");
                        aMsg.Add(oServer.Message("Bye"));
                    }
                }
            }
            catch (Exception e)
            {
                Util.SaveLog("Client error : / " + e.Message);
                // ClientMsg never sets lErr back to false, so a true value from an earlier failure
                // stays until something else resets it.
                lErr = true;
                cErr = "Client error : /" + e.Message;
            }
            finally
            {
                if (Array.IndexOf(ChannelServices.RegisteredChannels, chan) >= 0)
                    ChannelServices.UnregisterChannel(chan);
            }
        }
    }
}
