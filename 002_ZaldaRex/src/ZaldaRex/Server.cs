/*
 * Runs the print server. It registers an IPC server channel and LlServer as a singleton remoting
 * service named LlPrint, then loads the List & Label engine in a local LlServer. After that, every
 * 200 ms it prints any report path left in Util.cFileXml, until Util.lServer is cleared, for
 * example by a Stop command.
 */
using System.Threading;
using System.Windows.Forms;

namespace ZaldaRex
{
    class Server
    {
        public void ServerLl()
        {
            Util.lServer = true;
            Util.SaveLog("Start Gartevik LlServer #1 ipc://" + Util.GetIpcChannel() + "/LlPrint");
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel( Util.GetIpcChannel() ), Util.lSecure);
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(LlServer), "LlPrint", System.Runtime.Remoting.WellKnownObjectMode.Singleton);
            // Remoting creates its own singleton on the first client call, so this local instance
            // is a separate object. Its engine is the one unloaded when the loop ends.
            LlServer oLlServer = new LlServer();
            oLlServer.Cmd("StartLl");
            while (Util.lServer)
            {
                RunLl();
                System.Threading.Thread.Sleep(200);
            }
            oLlServer.UnLoadLl();
            Util.SaveLog("Stop Gartevik LlServer");
        }
        //****************************************************************************************      
        private void RunLl()
        {
            if (Util.cFileXml != "")
            {
                RaportLl theWyk = new RaportLl("S", Util.cFileXml);
                theWyk.DoIt(false);
                if (!theWyk.lErr && theWyk.lDel)
                {
                    Util.DeleteFile(Util.cFileXml);
                }
                // The path is cleared whether or not printing failed, so a failed file stays on
                // disk but is not retried.
                Util.cFileXml = "";
            }
        }
    }
}
