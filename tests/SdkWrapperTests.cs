using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	public class SdkWrapperTests
	{
		[Fact]
		public void ExecuteNaZastepnikuSdk()
		{
			string cLogi = Path.Combine(Pomoc.Katalog("003_XadesXml/src/SDKWrapperNET"), "C:", "SDK_WRAPPER_WORKDIR", "logs");
			foreach (string f in Directory.GetFiles(cLogi, "result_*"))
				File.Delete(f);
			using (Process oProc = Pomoc.Start("003_XadesXml/src/SDKWrapperNET", "SDKWrapperNET.exe"))
			{
				XadesXmlTests.Xdotool("mousemove --window " + XadesXmlTests.Znajdz("SdkWrapperNET") + " 95 568 click 1");
				for (int i = 0; i < 100 && !File.Exists(Path.Combine(cLogi, "result_encodeBase64.xml")); i++)
				{
					Thread.Sleep(300);
					XadesXmlTests.Xdotool("key Return");
				}
				oProc.Kill();
			}
			Func<string, string> fPlik = c => File.ReadAllText(Path.Combine(cLogi, "result_" + c + ".xml"));
			Assert.Contains("<CertificateList></CertificateList>", fPlik("listCertificates"));
			Assert.Contains("<Error code=\"NO_CARD\">Brak karty w czytniku.</Error>", fPlik("doTaskListNoWindow_2PIN"));
			Assert.Equal(fPlik("getTaskListFromFile"), Encoding.UTF8.GetString(Convert.FromBase64String(fPlik("encodeBase64"))));
		}
	}
}
