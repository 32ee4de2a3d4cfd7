/*
 * Drives ZaldaRex's server from outside its process. A test-window instance is started and clicked
 * with xdotool, and then a remoting proxy to ZaldaRex.LlServer is polled until Message("Hello")
 * returns "LlServer 1.0". After that, the program's Client type is called by reflection to print a
 * report and to stop the server, and its message lists are compared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	public class ZaldaRexStatusTests
	{
		private static List<string> Klient(Assembly oAsm, string cCmd)
		{
			Type t = oAsm.GetType("ZaldaRex.Client");
			// The true argument allows a non-public constructor.
			object oKlient = Activator.CreateInstance(t, true);
			t.GetMethod("ClientMsg").Invoke(oKlient, new object[] { cCmd });
			return (List<string>)t.GetField("aMsg").GetValue(oKlient);
		}

		[Fact]
		public void OknoSerweraZOknaTestowego()
		{
			Pomoc.BezSerwera();
			Assembly oAsm = Assembly.LoadFrom(Path.Combine(ZaldaRexStartTests.cKat, "ZaldaRex.Exe"));
			using (Process oProc = Pomoc.Start("002_ZaldaRex", "ZaldaRex.Exe"))
			try
			{
				XadesXmlTests.Xdotool("mousemove --window " + XadesXmlTests.Znajdz("ZaldaRex - test") + " 338 341 click 1");
				IpcClientChannel oKanal = new IpcClientChannel();
				ChannelServices.RegisterChannel(oKanal, false);
				object oSerwer = Activator.GetObject(oAsm.GetType("ZaldaRex.LlServer"), "ipc://ZaldaRex_" + Environment.UserName + "/LlPrint");
				for (int i = 0; ; i++)
					try
					{
						Assert.Equal("LlServer 1.0", oSerwer.GetType().GetMethod("Message", new[] { typeof(string) }).Invoke(oSerwer, new object[] { "Hello" }));
						break;
					}
					catch (TargetInvocationException) when (i < 25) { Thread.Sleep(400); }
				ChannelServices.UnregisterChannel(oKanal);

				string cPdf;
				string cPlik = ZaldaRexStartTests.Raport(out cPdf);
				// Only the first seven messages are compared.
				Assert.Equal(new[] { "Messages:", "Status", "Waiting", "SetHwnd:", "Ok:", "Print:" + cPlik, "Ok" }, Klient(oAsm, cPlik).GetRange(0, 7));
				Assert.True(File.Exists(cPdf));
				Assert.False(File.Exists(cPlik));
				Assert.Equal(new[] { "Messages:", "Status", "Stop", "Death" }, Klient(oAsm, "Stop"));
			}
			finally
			{
				try { oProc.Kill(); }
				catch (InvalidOperationException) { }
			}
		}
	}
}
