/*
 * Picks what the process does from its two command-line arguments, mode and parameter, and stores
 * them in Util.cMode and Util.cParam for the rest of the program. Mode S runs or controls the
 * background print server: StartNow runs ServerContext directly, Start runs it only after a
 * process check, and Stop sends Stop through a Client. Any other S parameter is sent to the server
 * by a Client, after a server process is launched if needed. Any other mode prints an existing
 * report file directly through RaportLl. Without a file it logs the problem or, with no parameter,
 * shows the about box.
 */
using Common;
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;               //Process Class
using System.IO;				        //StreamWriter class
using System.Windows.Forms;
using MsgClient;
using System.Xml;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZaldaRex
{
    static class Program
    {
        /// <summary>
        /// Główny punkt wejścia dla aplikacji.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string cMode = "";
            string cParam = "";
            if (args.Length > 0)
            {
                // args[0] is the mode and args[1] the parameter; missing arguments stay empty.
                cMode = args[0];
            }
            if (args.Length > 1)
            {
                cParam = args[1];
            }
            bool lTest = ProgParam.lTest;
            bool lProg = ProgParam.lProg;
			lTest = true;
			if (lTest && cMode == "")
			{
                cParam = @"D:\TEMP\RapXml_1.Xml";
				cMode = "M";
				cMode = "P";
				lProg = true;
			}
			Util.cMode = cMode;
			Util.cParam = cParam;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// & binds tighter than |, so this reads as (cMode empty and lTest) or lProg. With
			// lProg set, the test window opens whatever the mode.
			if (cMode == "" & lTest | lProg)
			{
				Application.Run(new OknoTest(cParam, cMode));
			}
			else if (cMode == "S")		//Tryb serwera
			{
				Util.SaveLog("ZaldaRex.Exe [Mode:" + cMode + "], [File:" + cParam + "]");
				if (cParam == "StartNow")
				{
					Application.Run(new ServerContext());
				}
				else if (cParam == "Start")
				{
					// A result of 1 is the case in which the server is started; any other value is
					// only logged.
					if (Util.IsProcesRunning() == 1)
					{
						Application.Run(new ServerContext());
					}
					else
					{
						Util.SaveLog("Wykryto działający program ZaldaRex. Uruchomienie serwera niemożliwe.");
					}
				}
				else if (cParam == "Stop")
				{
					Client theClient;
					theClient = new Client();
					theClient.ClientCmd(cParam);
				}
				else
				{
					Client theClient;
					// In this branch a result of 1 leads to launching a separate ZaldaRex.Exe with
					// S StartNow before the client connects.
					if (Util.IsProcesRunning() == 1)
					{
						Util.SaveLog("Wykryto brak działającego serwera ZaldaRex. Uruchamiam...");
						Process process = new Process();
						process.EnableRaisingEvents = false;
						process.StartInfo.FileName = "ZaldaRex.Exe";
						process.StartInfo.Arguments = "S StartNow";
						try
						{
							process.Start();
						}
						catch (Exception error)
						{
							Util.SaveLog("Bład uruchomienia serwera ZaldaRex : " + error.Message);
						}
						// The 3 second pause gives the new server process time to register its IPC
						// channel. The client is still created and used even if the launch failed.
						System.Threading.Thread.Sleep(3000);
					}
					theClient = new Client();
					try
					{
						theClient.ClientCmd(cParam);
					}
					catch (Exception error)
					{
						Util.SaveLog("Bład uruchomienia klienta ClientCmd : " + error.Message);
					}
				}
			}
			else if (cParam != "" && System.IO.File.Exists(cParam))
			{
				//Zdrukuj raport
				bool lErr = false;
				bool lDel = true;
				try
				{
					Util.SaveLog("Print : " + cParam);
					RaportLl theWyk = new RaportLl(cMode, cParam);
					// Passes true on this direct-print path, unlike the server paths, which pass
					// false.
					theWyk.DoIt(true);
					lErr = theWyk.lErr;
					lDel = theWyk.lDel;
				}
				catch (Exception error)
				{
					Util.SaveLog("Bład uruchomienia RaportLl : " + error.Message);
					lErr = true;
				}
				// The file is removed only after an error-free run whose report allows deletion.
				// An exception counts as an error, so the file is kept.
				if (!lErr && lDel)
				{
					Util.DeleteFile(cParam);
				}
			}
			else
			{
				if (cParam != "")
				{
					Util.SaveLog("Brak pliku do wydruku : " + cParam);
				}
				else
				{
					Util.SaveLog("Niepoprawny tryb pracy programu ZaldaRex");
				    Application.Run(new AboutBox());
				}
			}
        }

        private static void InitRemoting()
        {
            // Starts a server process and waits 3 seconds, then registers an IPC client channel.
            // It obtains a proxy for the EventServer object on the channel named by
            // Util.GetIpcChannel and broadcasts the current parameter through a
            // MessageBroadcaster.
            Process process = new System.Diagnostics.Process();
            process.EnableRaisingEvents = false;
            process.StartInfo.FileName = "ZaldaRex.Exe";
            process.StartInfo.Arguments = "S StartNow";
            process.Start();
            System.Threading.Thread.Sleep(3000);
            IpcClientChannel clientChannel = new IpcClientChannel();
            ChannelServices.RegisterChannel(clientChannel, Util.lSecure);
            // Activator.GetObject only builds a proxy; nothing reaches the server until a member
            // of the proxy is called.
            IBroadcaster broadcaster = (IBroadcaster)Activator.GetObject( typeof( IBroadcaster ), "ipc://" + Util.GetIpcChannel() + "/EventServer" );
            MessageBroadcaster messageBroadcaster = new MessageBroadcaster();
            Common.Message message = new Common.Message("message :" + Util.cParam);
            messageBroadcaster.BroadcastMessage(message);
        }
    }
}
