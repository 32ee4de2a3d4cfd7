/*
 * Drives the XadesXml program in two ways. Some commands run without a window through
 * Pomoc.Uruchom. Others are windowed: the test starts the process, finds its X window with xdotool
 * and clicks a fixed point inside it. Results come from the program's log file in its directory.
 * Tests record the log's length before a run so that only new text is examined. Signatures are
 * checked by loading the program's own assembly and calling its VerifyXml.SignOk. Katalog gives
 * each test a separate temporary directory that already holds dek.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	public class XadesXmlTests
	{
		/// <summary>
		/// Directory of the built program; the other test classes also read it, through Log and
		/// Katalog.
		/// </summary>
		public static readonly string cKat = Pomoc.Katalog("003_XadesXml");
		/// <summary>
		/// Tests break this declaration by changing Kwota from 123 to 124, which invalidates a
		/// signature, or to 12x, which fails the schema.
		/// </summary>
		public const string cDek = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Deklaracja xmlns=\"http://crd.gov.pl/wzor/2023/12/29/13064/\"><Naglowek><Rok>2026</Rok></Naglowek><Kwota>123</Kwota></Deklaracja>\n";

		public static string Katalog()
		{
			// Ends with "/" because callers append file names directly to the returned path.
			string cDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cDir);
			File.WriteAllText(cDir + "dek.xml", cDek);
			return cDir;
		}

		public static string Log()
		{
			string cLog = Path.Combine(cKat, "XadesXml.Log");
			// A missing log reads as "", so a length taken before the first run is 0.
			return File.Exists(cLog) ? File.ReadAllText(cLog) : "";
		}

		/// <summary>The signature check of the program (VerifyXml.SignOk) on a file.</summary>
		public static string Podpis(string cPlik)
		{
			// Whitespace is preserved so that the checked bytes match the ones that were signed.
			XmlDocument oDoc = new XmlDocument { PreserveWhitespace = true };
			oDoc.Load(cPlik);
			// Loads XadesXml.exe on every call and invokes the static SignOk with the document and
			// the xmldsig namespace. The result is returned as its string form; tests expect "Ok"
			// or "Fail".
			Type t = Assembly.LoadFrom(Path.Combine(cKat, "XadesXml.exe")).GetType("XadesXml.VerifyXml");
			return t.GetMethod("SignOk").Invoke(null, new object[] { oDoc, "http://www.w3.org/2000/09/xmldsig#" }).ToString();
		}

		/// <summary>Starts the program with its window and presses its button (Podpisz / Zamknij) when oKiedy says so.</summary>
		public static int Okno(Func<bool> oKiedy, params string[] aArg)
		{
			using (Process oProc = Pomoc.Start("003_XadesXml", "XadesXml.exe", aArg))
			{
				// The window title is "XadesXml - " followed by the command, the first argument.
				string cOkno = Znajdz("XadesXml - " + aArg[0], oProc);
				// Polls the predicate every 200 ms, up to 150 times (about 30 s), then clicks
				// whether or not the predicate became true.
				for (int i = 0; i < 150 && !oKiedy(); i++)
					Thread.Sleep(200);
				// No click is sent when no window was found or the process has already ended.
				if (cOkno != "" && !oProc.HasExited)
					Xdotool("mousemove --window " + cOkno + " 522 351 click 1");
				// Waits up to 60 s; a process still running is killed before its exit code is
				// read.
				if (!oProc.WaitForExit(60000)) { oProc.Kill(); oProc.WaitForExit(); }
				return oProc.ExitCode;
			}
		}

		/// <summary>Starts the program with its window, presses "Podpisz", waits for lBlad and the end of the work with its error, and presses the button again (Zamknij).</summary>
		public static void OknoBledu(Func<bool> lBlad, params string[] aArg)
		{
			using (Process oProc = Pomoc.Start("003_XadesXml", "XadesXml.exe", aArg))
			{
				// The log length is taken before the first click, so the error phrases are
				// searched for only in this run's output.
				int nLog = Log().Length;
				string cOkno = Znajdz("XadesXml - " + aArg[0], oProc);
				// The first click starts the work. The loop then waits up to about 30 s for both
				// lBlad and the general processing-error line.
				Xdotool("mousemove --window " + cOkno + " 522 351 click 1");
				for (int i = 0; i < 150 && !(lBlad() && Log().Substring(nLog).Contains("Wystąpił błąd przetwarzania danych")); i++)
					Thread.Sleep(200);
				// Clicks again up to five times, allowing 4 s each, until the program exits. A
				// program still running afterwards is killed and the test fails.
				for (int i = 0; i < 5 && !oProc.HasExited; i++)
				{
					Xdotool("mousemove --window " + cOkno + " 522 351 click 1");
					oProc.WaitForExit(4000);
				}
				bool lKoniec = oProc.HasExited;
				if (!lKoniec) oProc.Kill();
				Assert.True(lKoniec);
			}
		}

		/// <summary>The X window whose title matches cWzor, waited for up to 20 s ("" when none).</summary>
		public static string Znajdz(string cWzor, Process oProc = null)
		{
			string cOkno = "";
			// Up to 100 tries at 200 ms each, 20 s in all, and it stops early if the given process
			// exits. xdotool prints one window id per line; the first line is kept.
			for (int i = 0; i < 100 && cOkno == "" && (oProc == null || !oProc.HasExited); i++)
			{
				Thread.Sleep(200);
				cOkno = Xdotool("search --onlyvisible --name \"" + cWzor + "\"").Trim().Split('\n')[0];
			}
			return cOkno;
		}

		public static string Xdotool(string cArg)
		{
			ProcessStartInfo oInfo = new ProcessStartInfo("xdotool", cArg) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process oProc = Process.Start(oInfo))
			{
				// Reads all output before WaitForExit, so the child cannot block on a full output
				// pipe.
				string cOut = oProc.StandardOutput.ReadToEnd();
				oProc.WaitForExit();
				return cOut;
			}
		}

		[Fact]
		public void ListaCertyfikatow()
		{
			string cPlik = Path.GetTempFileName();
			// GetCert writes the certificate list to the file; the test certificate must be among
			// the Cert entries.
			Assert.Equal(0, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "GetCert", cPlik));
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(cPlik);
			Assert.Contains("CN=Jan Testowy", ((XmlElement)oDoc.SelectSingleNode("/Certificate/Cert")).GetAttribute("Subject"));
		}

		[Fact]
		public void PodpisBezOkna()
		{
			string cDir = Katalog();
			// The bytes 1, 2, 3, 250 encode in Base64 as "AQID+g==", which must appear in the
			// signed output.
			File.WriteAllBytes(cDir + "dane.bin", new byte[] { 1, 2, 3, 250 });
			// CertPriv and CertBin take a directory, an input name and an output name; CertBin
			// signs non-XML data.
			Assert.Equal(0, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "CertPriv", cDir, "dek.xml", "dek_sig.xml"));
			Assert.Equal(0, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "CertBin", cDir, "dane.bin", "dane_sig.xml"));
			Assert.Equal("Ok", Podpis(cDir + "dek_sig.xml"));
			Assert.Equal("Ok", Podpis(cDir + "dane_sig.xml"));
			Assert.Contains(">AQID+g==<", File.ReadAllText(cDir + "dane_sig.xml"));
			// Changing the signed Kwota must turn the check into "Fail".
			File.WriteAllText(cDir + "dek_zly.xml", File.ReadAllText(cDir + "dek_sig.xml").Replace("<Kwota>123<", "<Kwota>124<"));
			Assert.Equal("Fail", Podpis(cDir + "dek_zly.xml"));
			int nLog = Log().Length;
			// In windowed mode, a missing input file is reported in the log together with its full
			// path.
			Okno(() => Log().Substring(nLog).Contains("Brak pliku"), "CertPriv", cDir, "brak.xml", "brak_sig.xml");
			Assert.Contains("Brak pliku do podpisu : " + cDir + "brak.xml", Log().Substring(nLog));
		}

		[Theory]
		[InlineData("Cert")]
		[InlineData("CertEmb")]
		[InlineData("CertOut")]
		[InlineData("SignXml")]
		[InlineData("SignXades")]
		public void PodpisWOknie(string cPolecenie)
		{
			string cDir = Katalog();
			// CertOut signs an indented copy of the declaration, with a newline and two spaces
			// between elements, so the whitespace is part of what is signed.
			if (cPolecenie == "CertOut")
				File.WriteAllText(cDir + "dek.xml", cDek.Replace("><", ">\n  <"));
			bool lPlik = cPolecenie.StartsWith("Sign");
			// The Sign commands take full input and output paths; the others take a directory and
			// two file names.
			int nKod = lPlik ? Okno(() => true, cPolecenie, cDir + "dek.xml", cDir + "wynik.xml") : Okno(() => true, cPolecenie, cDir, "dek.xml", "wynik.xml");
			Assert.Equal(0, nKod);
			Assert.Equal("Ok", Podpis(cDir + "wynik.xml"));
			if (cPolecenie == "SignXades")
				Assert.Matches("X509SerialNumber>-?[0-9]+<", File.ReadAllText(cDir + "wynik.xml"));
			if (lPlik)
				Assert.Contains("Reference Id=\"" + (cPolecenie == "SignXades" ? "r-id-1" : "object-1") + "\"", File.ReadAllText(cDir + "wynik.xml"));
		}

		[Fact]
		public void WeryfikacjaWOknie()
		{
			string cDir = Katalog();
			Assert.Equal(0, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "CertPriv", cDir, "dek.xml", "dek_sig.xml"));
			int nLog = Log().Length;
			// Both the valid and the invalid result lines contain "Podpis", so the wait ends on
			// either outcome.
			Okno(() => Log().Length > nLog && Log().Substring(nLog).Contains("Podpis"), "CheckXml", cDir + "dek_sig.xml");
			Assert.Contains("Podpis prawidłowy : " + cDir + "dek_sig.xml", Log().Substring(nLog));
			File.WriteAllText(cDir + "dek_zly.xml", File.ReadAllText(cDir + "dek_sig.xml").Replace("<Kwota>123<", "<Kwota>124<"));
			nLog = Log().Length;
			Okno(() => Log().Length > nLog && Log().Substring(nLog).Contains("Podpis"), "CheckXml", cDir + "dek_zly.xml");
			Assert.Contains("Podpis nieprawidłowy (Fail)", Log().Substring(nLog));
			// A signature made with a certificate from the bank directory must fail SignOk.
			X509Certificate2 oObcy = new X509Certificate2(Path.Combine(Pomoc.Katalog("stubs/PekaoBank"), "bank.pfx"), "bank");
			Assert.Equal("Fail", Podpis(Podpisz(cDir + "dek.xml", oObcy)));
			X509Store oMagazyn = new X509Store("My", StoreLocation.CurrentUser);
			oMagazyn.Open(OpenFlags.ReadOnly);
			// dek_zly.xml still carries its broken original signature; appending a fresh one from
			// the store's test certificate must still give "Fail".
			Assert.Equal("Fail", Podpis(Podpisz(cDir + "dek_zly.xml", oMagazyn.Certificates.Find(X509FindType.FindBySubjectName, "Jan Testowy", false)[0])));
		}

		/// <summary>The file with an enveloped signature of the certificate appended (cPlik.sig.xml).</summary>
		private static string Podpisz(string cPlik, X509Certificate2 oCert)
		{
			XmlDocument oDok = new XmlDocument { PreserveWhitespace = true };
			oDok.Load(cPlik);
			SignedXml oPodpis = new SignedXml(oDok) { SigningKey = oCert.PrivateKey };
			// Reference "" covers the whole document, and the enveloped transform leaves out the
			// Signature element, so appending it after ComputeSignature keeps it valid.
			Reference oRef = new Reference("");
			oRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			oPodpis.AddReference(oRef);
			oPodpis.KeyInfo.AddClause(new KeyInfoX509Data(oCert));
			oPodpis.ComputeSignature();
			// ImportNode is needed because GetXml returns a node owned by a different document.
			oDok.DocumentElement.AppendChild(oDok.ImportNode(oPodpis.GetXml(), true));
			oDok.Save(cPlik + ".sig.xml");
			return cPlik + ".sig.xml";
		}

		[Fact]
		public void KontrolaSchematu()
		{
			string cDir = Katalog();
			// The schema types Kwota as xs:integer, so zla.xml with "12x" must fail.
			File.WriteAllText(cDir + "dek.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://crd.gov.pl/wzor/2023/12/29/13064/\" elementFormDefault=\"qualified\">" +
				"<xs:element name=\"Deklaracja\"><xs:complexType><xs:sequence><xs:element name=\"Naglowek\"><xs:complexType><xs:sequence><xs:element name=\"Rok\" type=\"xs:gYear\"/></xs:sequence></xs:complexType></xs:element>" +
				"<xs:element name=\"Kwota\" type=\"xs:integer\"/></xs:sequence></xs:complexType></xs:element></xs:schema>");
			File.WriteAllText(cDir + "zla.xml", cDek.Replace("<Kwota>123<", "<Kwota>12x<"));
			foreach (string cPlik in new[] { "dek.xml", "zla.xml" })
			{
				int nLog = Log().Length;
				// Waits for either the success phrase or any "Błąd" line.
				Okno(() => Log().Length > nLog && (Log().Substring(nLog).Contains("Dokument poprawny") || Log().Substring(nLog).Contains("Błąd")), "CheckXsd", cDir + cPlik, cDir + "dek.xsd");
				// Only dek.xml may log the success phrase.
				Assert.Equal(cPlik == "dek.xml", Log().Substring(nLog).Contains("Dokument poprawny !"));
			}
		}

		[Fact]
		public void CertyfikatZKartyBezCzytnika()
		{
			using (Process oProc = Pomoc.Start("003_XadesXml", "XadesXml.exe", "CertUsb"))
			{
				// The pattern is anchored so that only a window titled exactly "Certyfikat"
				// matches. The process is killed instead of closed, because the test only needs
				// the window to appear without a card reader.
				string cOkno = Znajdz("^Certyfikat$", oProc);
				oProc.Kill();
				Assert.NotEqual("", cOkno);
			}
			// The log records the command name even though the process was killed.
			Assert.Contains("XadesXml : cmd:CertUsb", Log());
		}
	}
}
