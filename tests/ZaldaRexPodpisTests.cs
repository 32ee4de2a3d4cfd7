/*
 * Tests PDF signing in ZaldaRex. Reports run in-process through ZaldaRexStartTests.Main, and
 * Pomoc.ZOknami answers each window the run opens, here the certificate picker through
 * WybierzCertyfikat. Results are checked with the pdfsig and pdftotext tools: pdfsig reports the
 * signer and validity, and pdftotext shows the visible stamp. The tests expect the signed file in
 * the exported PDF's directory or, in tryb M, one signed file per group.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
	public class ZaldaRexPodpisTests
	{
		/// <summary>In the certificate picker, chooses the test certificate and presses its button.</summary>
		public static void WybierzCertyfikat(Form f)
		{
			// Controls are found by their field names. FindIndex gives -1 when no entry matches,
			// and that clears the selection instead of throwing.
			ListBox oList = Pomoc.Pole<ListBox>(f, "oList");
			oList.SelectedIndex = oList.Items.Cast<object>().ToList().FindIndex(o => o.ToString().Contains("Jan Testowy"));
			Pomoc.Pole<Button>(f, "oSet").PerformClick();
		}

		public static string Pdfsig(string cPdf)
		{
			ProcessStartInfo oInfo = new ProcessStartInfo("pdfsig", "\"" + cPdf + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process oProc = Process.Start(oInfo))
				return oProc.StandardOutput.ReadToEnd();
		}

		[Fact]
		public void EksportPodpisanyCertyfikatemZMagazynu()
		{
			string cPdf;
			// Adds a signpdf element right after the delete element of the shared report template.
			string cPlik = ZaldaRexStartTests.Raport(out cPdf, ZaldaRexStartTests.cWzor.Replace("<delete>1</delete>", "<delete>1</delete><signpdf>{0}podpisany.pdf</signpdf>"));
			string cPodpisany = Path.GetDirectoryName(cPdf) + "/podpisany.pdf";
			var aOkna = Pomoc.ZOknami(() => ZaldaRexStartTests.Main("P", cPlik), WybierzCertyfikat);
			// The certificate picker must be the only window recorded.
			Assert.Single(aOkna);
			string cWynik = Pdfsig(cPodpisany);
			Assert.Contains("Signer Certificate Common Name: Jan Testowy", cWynik);
			Assert.Contains("Signature Validation: Signature is Valid.", cWynik);
			byte[] aBajty = File.ReadAllBytes(cPodpisany);
			// Takes the first 'S' found from a third of the way into the file and changes it to
			// 'X'; the altered copy must no longer validate. If no 'S' is found, IndexOf gives -1
			// and the write throws.
			int nPoz = Array.IndexOf(aBajty, (byte)'S', aBajty.Length / 3);
			aBajty[nPoz] = (byte)'X';
			File.WriteAllBytes(cPodpisany + ".zmieniony.pdf", aBajty);
			Assert.DoesNotContain("Signature is Valid.", Pdfsig(cPodpisany + ".zmieniony.pdf"));
		}

		[Fact]
		public void PodpisWidocznyWedlugTablicy()
		{
			var oStore = new System.Security.Cryptography.X509Certificates.X509Store("My");
			oStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
			string cSerial = oStore.Certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>().First(c => c.Subject.Contains("Jan Testowy")).SerialNumber;
			string cObraz = Pomoc.Png();
			// Two signature tables are tried. The first names serial 00 and an image path of "x".
			// The second names the test certificate's serial in lower case and a real PNG.
			foreach (string cPodpis in new[] { "<Podpis><Cert>00</Cert><File>x</File></Podpis>", "<Podpis><Cert>" + cSerial.ToLower() + "</Cert><File>" + cObraz + "</File><Format>PNG</Format></Podpis>" })
			{
				// The table is escaped because it is embedded as text inside signtable.
				string cTablica = System.Security.SecurityElement.Escape("<Podpisy><Position><Page>1</Page><PosX1>300</PosX1><PosY1>400</PosY1><PosX2>500</PosX2><PosY2>480</PosY2></Position>" + cPodpis + "</Podpisy>");
				string cPdf;
				string cPlik = ZaldaRexStartTests.Raport(out cPdf, ZaldaRexStartTests.cWzor.Replace("<delete>1</delete>", "<delete>1</delete><signpdf>{0}podpisany.pdf</signpdf><signtable>" + cTablica + "</signtable>"));
				Pomoc.ZOknami(() => ZaldaRexStartTests.Main("P", cPlik), WybierzCertyfikat);
				string cPodpisany = Path.GetDirectoryName(cPdf) + "/podpisany.pdf";
				Assert.Contains("Signature is Valid.", Pdfsig(cPodpisany));
				// Both runs must sign with SHA-256.
				Assert.Contains("Signing Hash Algorithm: SHA-256", Pdfsig(cPodpisany));
				string cTekst = ZaldaRexRaportTests.Tekst(cPodpisany);
				// The text stamp must appear exactly when the table's File is "x", and must be
				// absent when the PNG is given.
				Assert.Equal(cPodpis.Contains("<File>x<"), cTekst.Contains("Podpisano: Jan Testowy"));
			}
		}

		[Fact]
		public void TrybMPdfNaGrupe()
		{
			string cKat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cKat);
			// Two groups, 7 and 8, each define their own Pracownik and print; each is expected to
			// yield Pit_ZaldaRex_<id>.Pdf in AppDir.
			string cGrupy = string.Concat(new[] { "7", "8" }.Select(id => "<group><id>" + id + "</id><commands><LlDefVar name=\"Pracownik\" type=\"C\">P" + id +
				"</LlDefVar><cmd>LlPrint</cmd><LlPreview>1</LlPreview></commands></group>"));
			string cPlik = Pomoc.Plik("<raport><resume><boxfile>" + cKat + "pit.lst</boxfile><tryb>M</tryb><AppDir>" + cKat + "</AppDir></resume><commands>" +
				"<cmd>StartVar</cmd><LlDefVar name=\"Firma\" type=\"C\">Gartevik</LlDefVar><cmd>StartField</cmd><cmd wynik=\"2048\">LLBoxStart</cmd>" +
				"<LLXSetParameter Grp=\"PDF\" opt=\"" + cKat + "\">Export.Path</LLXSetParameter><LLXSetParameter Grp=\"PDF\" opt=\"pit.pdf\">Export.File</LLXSetParameter>" +
				"</commands>" + cGrupy + "</raport>");
			bool lPostep = false;
			// The extra handler records whether a window titled "Drukowanie" appeared. The test
			// requires that it did, and that exactly one window ends up in the result.
			var aOkna = Pomoc.ZOknami(() => ZaldaRexStartTests.Main("M", cPlik), WybierzCertyfikat, f => { lPostep |= f.Text == "Drukowanie"; return f.Text != "Drukowanie"; });
			Assert.True(lPostep);
			Assert.Single(aOkna);
			foreach (string id in new[] { "7", "8" })
			{
				// Each group's PDF must be validly signed and must show that group's own
				// Pracownik.
				Assert.Contains("Signature is Valid.", Pdfsig(cKat + "Pit_ZaldaRex_" + id + ".Pdf"));
				Assert.Contains("Pracownik: P" + id, ZaldaRexRaportTests.Tekst(cKat + "Pit_ZaldaRex_" + id + ".Pdf"));
			}
		}
	}
}
