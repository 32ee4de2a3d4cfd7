/*
 * Runs SDKWrapperNET.exe under mono with its working folder below the build folder, clicks its
 * window with xdotool, and presses Return until the last result file appears. It then checks the
 * result XML files written to the logs folder. For the run, the verification task list is renamed
 * so that a file-not-found error is produced, and it is restored in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	public class SdkWrapperTests
	{
		[Fact]
		public void ExecuteNaZastepnikuSdk()
		{
			string cRoboczy = Path.Combine(Pomoc.Katalog("003_XadesXml/src/SDKWrapperNET"), "C:", "SDK_WRAPPER_WORKDIR");
			string cLogi = Path.Combine(cRoboczy, "logs"), cZadania = Path.Combine(cRoboczy, "input", "taskList_weryfikacja1.xml");
			// Old result files are deleted first, so the wait loop only sees files written by this
			// run.
			foreach (string f in Directory.GetFiles(cLogi, "result_*"))
				File.Delete(f);
			File.Move(cZadania, cZadania + ".bak");
			try
			{
				using (Process oProc = Pomoc.Start("003_XadesXml/src/SDKWrapperNET", "SDKWrapperNET.exe"))
				{
					XadesXmlTests.Xdotool("mousemove --window " + XadesXmlTests.Znajdz("SdkWrapperNET") + " 95 568 click 1");
					// Up to 100 tries 300 ms apart, about 30 s, each sending Return to the focused
					// window in case a dialog is waiting for it.
					for (int i = 0; i < 100 && !File.Exists(Path.Combine(cLogi, "result_encodeBase64.xml")); i++)
					{
						Thread.Sleep(300);
						XadesXmlTests.Xdotool("key Return");
					}
					oProc.Kill();
				}
			}
			finally { File.Move(cZadania + ".bak", cZadania); }
			Func<string, string> fPlik = c => File.ReadAllText(Path.Combine(cLogi, "result_" + c + ".xml"));
			Assert.Contains("<CertificateList></CertificateList>", fPlik("listCertificates"));
			Assert.Contains("<Error code=\"NO_CARD\">Brak karty w czytniku.</Error>", fPlik("doTaskListNoWindow_2PIN"));
			Assert.Contains("<Error code=\"FILE_NOT_FOUND\">Brak pliku: " + Path.Combine("C:\\SDK_WRAPPER_WORKDIR", "input", "taskList_weryfikacja1.xml") + "</Error>", fPlik("doTaskListFromFile"));
			// The encodeBase64 result must decode, as UTF-8, to exactly the text of the
			// getTaskListFromFile result.
			Assert.Equal(fPlik("getTaskListFromFile"), Encoding.UTF8.GetString(Convert.FromBase64String(fPlik("encodeBase64"))));
			XmlDocument oPodpis = new XmlDocument();
			oPodpis.Load(Path.Combine(cRoboczy, "input", "plik_testowy1.txt.XAdES"));
			// The signing time and the certificate serial number are read from the signature file,
			// matching elements in any namespace, and both must appear in the reported signature
			// info.
			Assert.Contains("<SignatureInfo><SigningTime>" + oPodpis.GetElementsByTagName("SigningTime", "*")[0].InnerText + "</SigningTime>", fPlik("getSignatureInfo1"));
			Assert.Contains("<SerialNumber>" + oPodpis.GetElementsByTagName("X509SerialNumber", "*")[0].InnerText + "</SerialNumber>", fPlik("getSignatureInfo1"));
		}
	}
}
