/*
 * Tests the ZaldaRex features that use SQL. The database fixture is built from the program's
 * schema script and shared by every test in the class. Rows from one test stay visible to the
 * others, so ids carry a prefix or a random suffix. The tests cover tryb Q listings from a query
 * or from a table, SQL functions in layouts, signed PDFs stored in the database, and a PDF round
 * trip over an RDP channel with a client process.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
	public class ZaldaRexSqlTests : IClassFixture<ZaldaRexSqlTests.Baza>
	{
		public class Baza : SqlSerwer { public Baza() : base("002_ZaldaRex/src/Schemat.sql") { } }

		private readonly SqlSerwer oSql;

		public ZaldaRexSqlTests(Baza oBaza) { oSql = oBaza; }

		[Fact]
		public void TrybQZSqlIStronami()
		{
			// Inserts rows Q1 to Q35 with DokPdf equal to their number.
			for (int i = 1; i <= 35; i++)
				oSql.Wartosc("INSERT INTO eVat (Id, DokPdf, PdfId) VALUES ('Q" + i + "', " + i + ", 0)");
			string cKat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cKat);
			File.WriteAllText(cKat + "lista.lst", "Zestawienie {Tytul} z {Dnia} po {Kurs} i {Stawka}\n{Id} = {DokPdf}");
			// Numeric variables must print with a comma decimal separator (4.35 as "4,35"), and
			// lista.lst must export to lista.pdf.
			string cPlik = Pomoc.Plik("<raport><resume><boxfile>" + cKat + "lista.lst</boxfile><tryb>Q</tryb><wynik>Export</wynik></resume>" +
				"<variable><v Nazwa=\"Tytul\" Typ=\"C\">eVat</v><v Nazwa=\"Dnia\" Typ=\"D\">2026-12-01</v>" +
				"<v Nazwa=\"Kurs\" Typ=\"N\">4.35</v><v Nazwa=\"Stawka\" Typ=\"N\">3.9</v></variable>" +
				"<sql><Connect>" + oSql.cConnect + "</Connect><Sql>SELECT Id, DokPdf FROM eVat WHERE Id LIKE 'Q%' ORDER BY DokPdf</Sql>" +
				"<SqlCmd>UPDATE eVat SET PdfId=%1 WHERE Id='Q1'</SqlCmd></sql></raport>");
			ZaldaRexStartTests.Main("Q", cPlik);
			string cTekst = ZaldaRexRaportTests.Tekst(cKat + "lista.pdf");
			Assert.Contains("Zestawienie eVat z 2026-12-01 po 4,35 i 3,9", cTekst);
			Assert.Contains("Q35 = 35", cTekst);
			Assert.Equal(1, oSql.Wartosc("SELECT PdfId FROM eVat WHERE Id='Q1'"));
		}

		/// <summary>Without &lt;Sql&gt; the data is the table whose columns the layout names.</summary>
		[Fact]
		public void TrybQBezSqlTabelaZProjektu()
		{
			// Without a Sql element, the data must come from Waluty, the table whose Kod and Kurs
			// columns the layout names.
			oSql.Wartosc("CREATE TABLE Waluty (Kod varchar(3), Kurs decimal(9,4))");
			oSql.Wartosc("INSERT INTO Waluty (Kod, Kurs) VALUES ('EUR', 4.21)");
			oSql.Wartosc("INSERT INTO Waluty (Kod, Kurs) VALUES ('USD', 3.65)");
			string cKat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(cKat);
			File.WriteAllText(cKat + "waluty.lst", "Kursy\n{Kod}: {Kurs}");
			ZaldaRexStartTests.Main("Q", Pomoc.Plik("<raport><resume><boxfile>" + cKat + "waluty.lst</boxfile><tryb>Q</tryb><wynik>Export</wynik></resume>" +
				"<sql><Connect>" + oSql.cConnect + "</Connect></sql></raport>"));
			string cTekst = ZaldaRexRaportTests.Tekst(cKat + "waluty.pdf");
			Assert.Contains("EUR: 4,21", cTekst);
			Assert.Contains("USD: 3,65", cTekst);
		}

		[Fact]
		public void FunkcjeSqlProjektanta()
		{
			oSql.Wartosc("INSERT INTO eVatFile (Id, Lp, FileName, pData) VALUES ('F1', 3, 'plik.pdf', '2026-11-30 08:15:00')");
			string cPdf;
			string cPlik = ZaldaRexStartTests.Raport(out cPdf, ZaldaRexStartTests.cWzor.Replace("<delete>1</delete>", "<delete>1</delete><SqlConnect>" + oSql.cConnect + "</SqlConnect>"));
			// One formula per line. 3000000000 is above Int32's maximum of 2147483647, yet it must
			// print in full.
			File.WriteAllText(Path.GetDirectoryName(cPdf) + "/faktura.lst", "{SqlC(SELECT FileName FROM eVatFile WHERE Id='F1')}\n{SqlN(SELECT Lp FROM eVatFile WHERE Id='F1')}\n{SqlD(SELECT pData FROM eVatFile WHERE Id='F1')}\n{SqlN(SELECT 3000000000)}");
			ZaldaRexStartTests.Main("P", cPlik);
			string[] aLinie = ZaldaRexRaportTests.Tekst(cPdf).Split('\n');
			Assert.Equal("plik.pdf", aLinie[0]);
			Assert.Equal("3", aLinie[1]);
			// The date prints month first; StartsWith allows text after the time.
			Assert.StartsWith("11/30/2026 08:15:00", aLinie[2]);
			Assert.Equal("3000000000", aLinie[3]);
		}

		[Theory]
		[InlineData("PitPdf")]
		[InlineData("")]
		[InlineData("BrakTabeli")]
		public void PodpisanyPdfWBazie(string cTabela)
		{
			// A random id keeps the three theory rows from colliding in the shared tables.
			string cId = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
			oSql.Wartosc("INSERT INTO eVat (Id, DokPdf, PdfId) VALUES ('" + cId + "', 0, 0)");
			// The Xml file row takes Lp 1, so the signed PDF is expected as Lp 2.
			oSql.Wartosc("INSERT INTO eVatFile (Id, Lp, Typ) VALUES ('" + cId + "', 1, 'Xml')");
			string cPdf;
			string cPlik = ZaldaRexStartTests.Raport(out cPdf, ZaldaRexStartTests.cWzor.Replace("<delete>1</delete>", "<delete>1</delete><signpdf>{0}podpisany.pdf</signpdf>" +
				"<SqlConnect>" + oSql.cConnect + "</SqlConnect><PitId>" + cId + "</PitId><PitTable>" + cTabela + "</PitTable><PitTyp>PIT11</PitTyp><PitOkres>2026</PitOkres><user>jan</user>"));
			Pomoc.ZOknami(() => ZaldaRexStartTests.Main("P", cPlik), ZaldaRexPodpisTests.WybierzCertyfikat);
			// When the named table is missing, only the signed file on disk is checked.
			if (cTabela == "BrakTabeli")
			{
				Assert.True(File.Exists(Path.GetDirectoryName(cPdf) + "/podpisany.pdf"));
				return;
			}
			// A named PitTable must receive the PDF, matched by Num_Ewid, Typ and pUser. An empty
			// one must put it in eVatFile as Lp 2 of type Pit, and then PdfId becomes 2 instead of
			// 0.
			string cZapis = cTabela != "" ? "SELECT FileBody FROM PitPdf WHERE Num_Ewid='" + cId + "' AND Typ='PIT11' AND pUser='jan'"
				: "SELECT FileBody FROM eVatFile WHERE Id='" + cId + "' AND Lp=2 AND Typ='Pit'";
			File.WriteAllBytes(cPdf + ".z_bazy.pdf", (byte[])oSql.Wartosc(cZapis));
			Assert.Contains("Signature is Valid.", ZaldaRexPodpisTests.Pdfsig(cPdf + ".z_bazy.pdf"));
			Assert.Equal(cTabela != "" ? 0 : 2, oSql.Wartosc("SELECT PdfId FROM eVat WHERE Id='" + cId + "'"));
		}

		/// <summary>PitRdp: the exported PDF goes over the RDP channel FTJPK1 to the client's end, and the file it sends back is stored; with no client end the dialog says so.</summary>
		[Fact]
		public void PdfPrzezKanalRdp()
		{
			string cId = "R" + Guid.NewGuid().ToString("N").Substring(0, 8);
			oSql.Wartosc("INSERT INTO eVat (Id, DokPdf, PdfId) VALUES ('" + cId + "', 0, 0)");
			// Replaces the delete element with signpdf, so delete is no longer set, and switches
			// PitRdp on.
			string cPdf = "", cWzor = ZaldaRexStartTests.cWzor.Replace("<delete>1</delete>", "<signpdf>{0}podpisany.pdf</signpdf><PitRdp>1</PitRdp>" +
				"<SqlConnect>" + oSql.cConnect + "</SqlConnect><PitId>" + cId + "</PitId>");
			System.Collections.Generic.List<string> aLista = null;
			// Copies the dialog's list into aLista on every call and returns true once a line
			// starts with "Kanał RDP".
			Func<System.Windows.Forms.Form, bool> fKoniec = f => (aLista = Pomoc.Pole<System.Windows.Forms.ListBox>(f, "oList").Items.Cast<object>().Select(o => o.ToString()).ToList()).Exists(c => c.StartsWith("Kanał RDP"));
			using (System.Diagnostics.Process oKlient = Pomoc.Start("stubs/RdpKlient", "RdpKlient.exe"))
			{
				// Waits for the client's first output line before the report runs.
				oKlient.StandardOutput.ReadLine();
				// With the client running, no window may be recorded; the client is killed
				// afterwards.
				Assert.Empty(Pomoc.ZOknami(() => ZaldaRexStartTests.Main("P", ZaldaRexStartTests.Raport(out cPdf, cWzor)), null, fKoniec));
				oKlient.Kill();
			}
			Assert.Contains(aLista, c => c.StartsWith("Załadowano plik PDF"));
			// The stored Lp 1 body must equal the exported PDF byte for byte.
			Assert.Equal(File.ReadAllBytes(cPdf), (byte[])oSql.Wartosc("SELECT FileBody FROM eVatFile WHERE Id='" + cId + "' AND Lp=1 AND Typ='Pit'"));
			Assert.Equal(1, oSql.Wartosc("SELECT PdfId FROM eVat WHERE Id='" + cId + "'"));

			// On the second run no client is running: a "Wysyłka PIT" window must appear and no
			// second eVatFile row is added.
			Assert.Equal(new[] { "Wysyłka PIT" }, Pomoc.ZOknami(() => ZaldaRexStartTests.Main("P", ZaldaRexStartTests.Raport(out cPdf, cWzor)), null, fKoniec));
			Assert.Equal(1, oSql.Wartosc("SELECT COUNT(*) FROM eVatFile WHERE Id='" + cId + "'"));
		}

		[Fact]
		public void ProjektantZModeprogD()
		{
			// modeprog D opens the designer in place of an export, with title and layout path in
			// the window title.
			string cPlik = Pomoc.Plik("<raport><resume><boxfile>/tmp/projekt.lst</boxfile><tryb>Q</tryb><modeprog>D</modeprog><title>Projekt listy</title></resume>" +
				"<variable><v Nazwa=\"Tytul\">eVat</v></variable><sql><Connect>" + oSql.cConnect + "</Connect><Sql>SELECT Id, DokPdf FROM eVat</Sql></sql></raport>");
			System.Collections.Generic.List<string> aNazwy = null;
			// The handler collects the entries of the designer's oLista, which must list
			// variables, query fields and functions.
			var aOkna = Pomoc.ZOknami(() => ZaldaRexStartTests.Main("Q", cPlik), f => aNazwy = f.Controls.Find("oLista", false)
				.Cast<System.Windows.Forms.ListBox>().Single().Items.Cast<object>().Select(o => o.ToString()).ToList());
			Assert.Equal(new[] { "Projekt listy - /tmp/projekt.lst" }, aOkna);
			Assert.Contains("Zmienna: Tytul", aNazwy);
			Assert.Contains("Pole: DokPdf", aNazwy);
			Assert.Contains(aNazwy, n => n.StartsWith("Funkcja: Gartevik.Slownie"));
		}
	}
}
