/*
 * Tests the ZaldaRex program in two ways: in-process, by loading its executable and calling its
 * non-public static Main through reflection, and as separate processes started through Pomoc
 * helpers. Each report file is built from a template filled with a fresh temporary directory, and
 * the tests then check that the PDF appears and that the report file is gone. Log assertions first
 * record the log length, then search only the text appended after it, so older entries cannot
 * satisfy them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	public class ZaldaRexStartTests
	{
		public static readonly string cKat = Pomoc.Katalog("002_ZaldaRex");

		/// <summary>
		/// {0} is the output directory with its trailing slash, used both for Export.Path and as
		/// the prefix of the boxfile path, and {1} is the PDF file name; for example, "/tmp/ab/"
		/// gives the boxfile "/tmp/ab/faktura.lst".
		/// </summary>
		public const string cWzor = "<raport><resume><boxfile>{0}faktura.lst</boxfile><tryb>P</tryb><delete>1</delete></resume><commands>" +
			"<cmd>StartVar</cmd><LlDefVar name=\"Nabywca\" type=\"C\">Jan Kowalski</LlDefVar><cmd>StartField</cmd>" +
			"<cmd mode=\"0\" wynik=\"2048\">LLBoxStart</cmd><LLXSetParameter Grp=\"PDF\" opt=\"{0}\">Export.Path</LLXSetParameter>" +
			"<LLXSetParameter Grp=\"PDF\" opt=\"{1}\">Export.File</LLXSetParameter><cmd>LlPrint</cmd>" +
			"<LlDefField name=\"Towar\" type=\"C\">Śruba</LlDefField><cmd>LlPrintFields</cmd><cmd>LlPrintFieldsEnd</cmd><LlPreview>1</LlPreview>" +
			"</commands></raport>";

		/// <summary>A report file that exports to a new PDF, whose path comes back in cPdf.</summary>
		public static string Raport(out string cPdf, string cWzorRaportu = cWzor)
		{
			// A new GUID directory on each call keeps an earlier run's wynik.pdf from satisfying a
			// File.Exists check, and the trailing "/" lets plain concatenation build paths inside
			// it.
			string cKatalog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cKatalog);
			cPdf = cKatalog + "wynik.pdf";
			return Pomoc.Plik(string.Format(cWzorRaportu, cKatalog, "wynik.pdf"));
		}

		/// <summary>
		/// With params, Main() passes an empty argument array, which is the no-argument case;
		/// exceptions thrown by the program arrive wrapped by Invoke.
		/// </summary>
		public static void Main(params string[] aArg)
		{
			Assembly oAsm = Assembly.LoadFrom(Path.Combine(cKat, "ZaldaRex.Exe"));
			oAsm.GetType("ZaldaRex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { aArg });
		}

		private static string Log(string cKatalog)
		{
			string cLog = Path.Combine(cKatalog, "ZaldaRex.Log");
			// A missing log reads as "", so a recorded length of 0 and a later Substring(0) still
			// work.
			return File.Exists(cLog) ? File.ReadAllText(cLog) : "";
		}

		private static void Czekaj(Func<bool> fWarunek)
		{
			// Polls up to 100 times at 200 ms, about 20 seconds, and then asserts once more so a
			// condition that never became true fails the test.
			for (int i = 0; i < 100 && !fWarunek(); i++)
				Thread.Sleep(200);
			Assert.True(fWarunek());
		}

		[Fact]
		public void BezArgumentowOknoTestowe()
		{
			string cPdf;
			string cPlik = Raport(out cPdf);
			// Filled inside the window callback and read only after ZOknami returns.
			object[] aLista = null;
			Assert.Equal(new[] { "ZaldaRex - test [P]" }, Pomoc.ZOknami(() => Main(), f =>
			{
				Pomoc.Pole<System.Windows.Forms.TextBox>(f, "oFile").Text = cPlik;
				f.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Czytaj XML").PerformClick();
				aLista = Pomoc.Pole<System.Windows.Forms.ListBox>(f, "oList").Items.Cast<object>().ToArray();
			}));
			// Each XML command becomes one list line: element name, text, then its attributes as
			// name=value.
			Assert.Contains("Polecenie : LlDefVar : Jan Kowalski name=Nabywca type=C", aLista);
			Assert.Contains("Polecenie : cmd : LLBoxStart mode=0 wynik=2048", aLista);
		}

		[Fact]
		public void TrybBezPlikuPokazujeOProgramie()
		{
			int nLog = Log(AppDomain.CurrentDomain.BaseDirectory).Length;
			bool lZamkniete = false;
			Assert.Equal(new[] { "O programie ZaldaRex" }, Pomoc.ZOknami(() => Main("X"), f =>
			{
				((System.Windows.Forms.Button)f.AcceptButton).PerformClick();
				// Clicking the accept button is expected to hide the window.
				lZamkniete = !f.Visible;
			}));
			Assert.True(lZamkniete);
			Assert.Contains("Niepoprawny tryb pracy programu ZaldaRex", Log(AppDomain.CurrentDomain.BaseDirectory).Substring(nLog));
		}

		[Fact]
		public void RaportWProcesieIBrakPliku()
		{
			string cPdf;
			string cPlik = Raport(out cPdf);
			// The first run exports the PDF and removes the report; the second finds no file and
			// logs that; the third gets a truncated XML file, which the test expects to be left in
			// place.
			Main("P", cPlik);
			Assert.True(File.Exists(cPdf));
			Assert.False(File.Exists(cPlik));
			Main("P", cPlik);
			Assert.Contains("Brak pliku do wydruku : " + cPlik, Log(AppDomain.CurrentDomain.BaseDirectory));
			File.WriteAllText(cPlik, "<raport><resume>");
			Main("P", cPlik);
			Assert.True(File.Exists(cPlik));
		}

		[Fact]
		public void SerwerStartNowStartDrukStop()
		{
			Pomoc.BezSerwera();
			int nLog = Log(cKat).Length;
			using (Process oSerwer = Pomoc.Start("002_ZaldaRex", "ZaldaRex.Exe", "S", "StartNow"))
			{
				Czekaj(() => Log(cKat).Substring(nLog).Contains("Start Gartevik LlServer #2"));
				// A second start while the server runs must still exit with 0 and log that a
				// running instance was found.
				Assert.Equal(0, Pomoc.Uruchom("002_ZaldaRex", "ZaldaRex.Exe", "S", "Start"));
				Assert.Contains("Wykryto działający program ZaldaRex", Log(cKat).Substring(nLog));
				string cPdf;
				string cPlik = Raport(out cPdf);
				Assert.Equal(0, Pomoc.Uruchom("002_ZaldaRex", "ZaldaRex.Exe", "S", cPlik));
				Assert.True(File.Exists(cPdf));
				Assert.False(File.Exists(cPlik));
				Assert.Equal(0, Pomoc.Uruchom("002_ZaldaRex", "ZaldaRex.Exe", "S", "Stop"));
				// After Stop, the server process has 20 seconds to exit with code 0.
				Assert.True(oSerwer.WaitForExit(20000));
				Assert.Equal(0, oSerwer.ExitCode);
			}
		}

		[Fact]
		public void KlientUruchamiaSerwer()
		{
			Pomoc.BezSerwera();
			int nLog = Log(cKat).Length;
			string cPdf;
			string cPlik = Raport(out cPdf);
			// With no server running, the client is expected to log "Uruchamiam..." and still
			// produce the PDF.
			Assert.Equal(0, Pomoc.Uruchom("002_ZaldaRex", "ZaldaRex.Exe", "S", cPlik));
			Assert.Contains("Uruchamiam...", Log(cKat).Substring(nLog));
			Assert.True(File.Exists(cPdf));
			// Stops the server it started and waits for the stop entry, leaving no server behind
			// for later tests.
			Pomoc.Uruchom("002_ZaldaRex", "ZaldaRex.Exe", "S", "Stop");
			Czekaj(() => Log(cKat).Substring(nLog).Contains("Stop Gartevik LlServer"));
			Pomoc.BezSerwera();
		}
	}
}
