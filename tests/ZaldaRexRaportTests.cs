/*
 * Tests ZaldaRex report export in tryb P. Each test writes a command XML, runs it in-process
 * through ZaldaRexStartTests.Main, and reads the exported PDF's text with pdftotext. Eksport
 * builds the command list in a fixed order: two variables, any extra variables, the box start, the
 * PDF path and file name, LlPrint, the test's own commands and finally LlPreview. Other tests look
 * at the windows a run opens, at files in the printer's PDF directory, or at the fields RaportXml
 * fills, read by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Security.Tests
{
	public class ZaldaRexRaportTests
	{
		/// <summary>Runs a tryb P report in-process: cPolecenia between the variables and LlPreview; returns the PDF's text.</summary>
		private static string Eksport(string cProjekt, string cPolecenia, string cBox = "wynik=\"2048\"", string cZmienne = "")
		{
			// A fresh directory per call keeps one test's wynik.pdf from being read by another.
			string cKat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cKat);
			// With a null project no layout file is written; the test then expects a listing of
			// "Name: value" lines.
			if (cProjekt != null) File.WriteAllText(cKat + "projekt.lst", cProjekt);
			string cPlik = Pomoc.Plik("<raport><resume><boxfile>" + cKat + "projekt.lst</boxfile><tryb>P</tryb></resume><commands>" +
				"<cmd>StartVar</cmd><LlDefVar name=\"Nabywca\" type=\"C\">Jan Kowalski</LlDefVar><LlDefVar name=\"Kwota\" type=\"N\">1234.5</LlDefVar>" + cZmienne +
				"<cmd>StartField</cmd><cmd " + cBox + ">LLBoxStart</cmd>" +
				"<LLXSetParameter Grp=\"PDF\" opt=\"" + cKat + "\">Export.Path</LLXSetParameter><LLXSetParameter Grp=\"PDF\" opt=\"wynik.pdf\">Export.File</LLXSetParameter>" +
				"<cmd>LlPrint</cmd>" + cPolecenia + "<LlPreview>1</LlPreview></commands></raport>");
			ZaldaRexStartTests.Main("P", cPlik);
			// Returns null when the run wrote no PDF.
			return File.Exists(cKat + "wynik.pdf") ? Tekst(cKat + "wynik.pdf") : null;
		}

		public static string Tekst(string cPdf)
		{
			// The "-" argument makes pdftotext write the text to standard output.
			ProcessStartInfo oInfo = new ProcessStartInfo("pdftotext", "\"" + cPdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process oProc = Process.Start(oInfo))
				return oProc.StandardOutput.ReadToEnd();
		}

		private static string Wiersze(int nIle)
		{
			// Each row sets Towar to T1, T2, … and calls LlPrintFields; one LlPrintFieldsEnd
			// closes the list.
			return string.Concat(Enumerable.Range(1, nIle).Select(i => "<LlDefField name=\"Towar\" type=\"C\">T" + i + "</LlDefField><cmd>LlPrintFields</cmd>")) +
				"<cmd>LlPrintFieldsEnd</cmd>";
		}

		[Fact]
		public void EksportWedlugProjektuZeStronicowaniem()
		{
			// The 35 rows must span two pages, which shows as two form feeds, since pdftotext ends
			// each page with one. Kwota is disabled, so "Razem" prints with no value.
			string cTekst = Eksport("Dla {Nabywca}\nPozycja {Towar}\nRazem {Kwota}", "<LlEnable Set=\".F.\">Kwota</LlEnable>" + Wiersze(35));
			Assert.Contains("Dla Jan Kowalski", cTekst);
			Assert.All(Enumerable.Range(1, 35), i => Assert.Contains("Pozycja T" + i + "\n", cTekst));
			Assert.Equal(2, cTekst.Count(c => c == '\f'));
			Assert.Contains("Razem\n", cTekst);
			Assert.DoesNotContain("1234.5", cTekst);
		}

		[Fact]
		public void EksportBezProjektuIObraz()
		{
			string cPng = Convert.ToBase64String(File.ReadAllBytes(Pomoc.Png()));
			// The Base64 PNG variable must not show up as text named Logo.
			string cTekst = Eksport(null, Wiersze(2), cZmienne: "<LlDefVar name=\"Logo\" type=\"C\" encoding=\"base64\" mimetype=\"image/png\">" + cPng + "</LlDefVar>");
			Assert.Contains("Nabywca: Jan Kowalski", cTekst);
			Assert.Contains("Kwota: 1234.5", cTekst);
			Assert.Contains("T2", cTekst);
			Assert.DoesNotContain("Logo", cTekst);
		}

		[Fact]
		public void PodgladIWydruk()
		{
			// With empty box attributes, only the preview window opens, titled with the layout
			// file name.
			Assert.Equal(new[] { "Podgląd wydruku - projekt.lst" }, Pomoc.ZOknami(() => Eksport("{Nabywca}", "", "")));
			string cPdf = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
			// Counts the existing files in ~/PDF, then polls up to 50 × 200 ms for a new one and
			// reads the newest by write time.
			int nPdf = Directory.Exists(cPdf) ? Directory.GetFiles(cPdf).Length : 0;
			Eksport("{Nabywca}", "", "wynik=\"256\"");
			for (int i = 0; i < 50 && Directory.GetFiles(cPdf).Length == nPdf; i++)
				System.Threading.Thread.Sleep(200);
			Assert.Contains("Jan Kowalski", Tekst(Directory.GetFiles(cPdf).OrderBy(File.GetLastWriteTime).Last()));
		}

		[Fact]
		public void ProjektantZPolecenia()
		{
			// Only the part of the designer window title before " - " is compared.
			Assert.Equal(new[] { "Projekt faktury" }, Pomoc.ZOknami(() => Eksport("{Nabywca}", "<LlDesigner>Projekt faktury</LlDesigner>", ""))
				.Select(t => t.Substring(0, t.IndexOf(" - "))).Take(1));
		}

		[Fact]
		public void FunkcjeProjektanta()
		{
			// Worked values from the expected results: Godz2Num(7.30) gives 7.5 because 30 minutes
			// is half an hour, and 23.59 gives 23.98 (59/60 ≈ 0.983). Godz2Min(7.30) = 7·60+30 =
			// 450. Min2Godz(60) gives 1, and Min2Godz(59) gives 0.59.
			string[] aWzory = { "SelnoviaVersion(0)", "Slownie(Kwota)", "Slownie(2.02)", "Slownie(2001)", "Slownie(0)", "Godz2Num(7.30)", "Godz2Num(23.59)",
				"Num2Godz(7.50)", "Num2Godz(0.25)", "Godz2Min(7.30)", "Godz2Min(23.59)", "Min2Godz(450)", "Min2Godz(59)", "Min2Godz(60)" };
			string cTekst = Eksport(string.Join("\n", aWzory.Select(w => "{" + w + "}")), "");
			// Each formula is on its own layout line, so the first 14 text lines are compared in
			// order.
			Assert.Equal(new[] { "4.20.0004", "tysiąc dwieście trzydzieści cztery złote pięćdziesiąt groszy", "dwa złote dwa groszy",
				"dwa tysiące jeden złotych zero groszy", "zero złotych zero groszy", "7.5", "23.98", "7.3", "0.15", "450", "1439", "7.3", "0.59", "1" },
				cTekst.Split('\n').Take(aWzory.Length));
		}

		[Fact]
		public void RaportXmlCzytaElementy()
		{
			// Every resume field is set so each can be checked against its RaportXml field.
			string cPlik = Pomoc.Plik("<raport><resume><boxfile>a.lst</boxfile><boxtype>L</boxtype><boxhwnd>7</boxhwnd><wynik>Export</wynik>" +
				"<tryb>M</tryb><modeprog>D</modeprog><title>T</title><ctemppath>/tmp/</ctemppath><delete>0</delete><signpdf>s.pdf</signpdf>" +
				"<signtable>st.xml</signtable><SqlConnect>Server=x</SqlConnect><PitId>5</PitId><PitRdp>1</PitRdp><PitTable>Pity</PitTable>" +
				"<PitTyp>PIT11</PitTyp><PitOkres>2026</PitOkres><user>jan</user><data>2026-12-01</data><time>10:00</time><AppDir>/app/</AppDir></resume>" +
				"<commands><cmd>StartVar</cmd></commands><group><id> 9 </id><commands><LlDefVar name=\"a\" type=\"C\">b</LlDefVar></commands></group></raport>");
			Type tRaport = Assembly.LoadFrom(Path.Combine(ZaldaRexStartTests.cKat, "ZaldaRex.Exe")).GetType("ZaldaRex.RaportXml");
			// RaportXml is built from the file path, and ReadXml2 is called through Pomoc.Wywolaj
			// before the fields are read.
			object oRaport = Activator.CreateInstance(tRaport, cPlik);
			Pomoc.Wywolaj(oRaport, "ReadXml2");
			Func<string, object> f = c => tRaport.GetField(c).GetValue(oRaport);
			// A delete of 0 must read as false, and the group id " 9 " must be trimmed to "9".
			Assert.Equal(new object[] { "a.lst", "L", "7", "Export", "M", "D", "T", "/tmp/", false, "s.pdf", "st.xml", "Server=x", "5", "1", "Pity", "PIT11", "2026", "jan", "2026-12-01", "10:00", "/app/" },
				new[] { "cFileLst", "cType", "cHwnd", "cAction", "cMode", "cModeProg", "cTitle", "cTempPath", "lDel", "SignPdf", "SignTable", "cConnect",
					"PitId", "PitRdp", "PitTable", "PitTyp", "PitOkres", "cUser", "pData", "pTime", "cPdfDir" }.Select(f));
			System.Collections.IList aGrupy = (System.Collections.IList)f("oGrps");
			Assert.Equal("9", aGrupy[0].GetType().GetProperty("Id").GetValue(aGrupy[0]));
		}
	}
}
