/*
 * Runs one print command from a tray-icon application context. The constructor shows the tray icon
 * and hooks the thread-exit handler. It registers an IPC channel and maps LlServer to the remote
 * "LlPrint" endpoint, so new LlServer() returns a proxy. The icon and tooltip change while the
 * blocking Cmd call runs, and then the context's thread is ended. The exit handler hides the icon
 * and exits the application.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZaldaRex
{
    public class ClientContext : ApplicationContext
    {
        private NotifyIcon trayIcon;

        public ClientContext(string cCmd)
        {
            BuildNotifyIconInstance();
            // Subscribed before the try block, so the ExitThread calls on both the success and the
            // exception path reach the handler.
            ThreadExit += new EventHandler(ClientContext_ThreadExit);

            try
            {
                IpcClientChannel chan = new IpcClientChannel();
                ChannelServices.RegisterChannel(chan, Util.lSecure);
                // After this registration, each new LlServer() in this app domain is a proxy to
                // the remote object, not a local instance.
                RemotingConfiguration.RegisterWellKnownClientType(typeof(LlServer), "ipc://" + Util.GetIpcChannel() + "/LlPrint");
                LlServer oServer = new LlServer();

                Util.SaveLog("Client sendcmd #3 : " + Util.cMode + ":" + Util.cParam);
                // Swaps to the printing icon and tooltip just before the call that blocks until
                // the server finishes.
                trayIcon.Icon = ZaldaRex.Properties.Resources.client_print;
                trayIcon.Text = "Drukuję ...";
                oServer.Cmd(cCmd);
                Util.SaveLog("End Client - Thread terminating");
                // Exit is requested once the command returns, and also when an exception is caught.
                this.ExitThread();
                Util.SaveLog("End Client - and now what ?");
                this.ExitThreadCore();
            }
            catch (Exception e)
            {
                Util.SaveLog("Client error : /" + e.Message);
                this.ExitThread();
            }
        }

        void ClientContext_ThreadExit(object sender, EventArgs e)
        {
            // Hiding the icon first removes it from the tray; a NotifyIcon left visible can linger
            // there after the process ends.
            trayIcon.Visible = false;
            Util.SaveLog("Exited ?");
            Application.Exit();
        }

        private void BuildNotifyIconInstance()
        {
            trayIcon = new NotifyIcon()
            {
                Text = "Gartevik List&Label client",
                Icon = global::ZaldaRex.Properties.Resources.client,
            };
            trayIcon.Visible = true;
        }
    }
}
