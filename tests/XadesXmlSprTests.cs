/*
 * Tests the SendSpr and SprGet commands of the XadesXml program against a local e-Sprawozdania
 * service process, which is started for each test on a free port. The database comes from the VAT
 * test class fixture. Each test writes a report, its schema and a metrics file into a fresh
 * directory, then runs the program. It then checks the program's shared log. Before each run the
 * test records the log's length, and afterwards it inspects only the text added past that point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Security.Tests
{
	/// <summary>e-Sprawozdania through the stand-in of their API (stubs/ESprawozdania) and the SQL stand-in.</summary>
	public class XadesXmlSprTests : IDisposable, IClassFixture<XadesXmlVatTests.Baza>
	{
		private readonly Process oUsluga;
		private readonly string cAdres;
		private readonly SqlSerwer oSql;

		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own service process
		/// and port, while the fixture database is shared across the class.
		/// </summary>
		public XadesXmlSprTests(XadesXmlVatTests.Baza oBaza)
		{
			oSql = oBaza;
			int nPort = Pomoc.Port();
			oUsluga = Pomoc.Start("stubs/ESprawozdania", "ESprawozdania.exe", nPort.ToString());
			cAdres = "http://127.0.0.1:" + nPort + "/";
			// Blocks until the service prints its first output line, so no test contacts it before
			// it has started.
			oUsluga.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			oUsluga.Kill();
			oUsluga.Dispose();
		}

		/// <summary>A report, its schema and the metrics file naming them.</summary>
		private string Metryka(string cDir, string cKwota)
		{
			// cKwota is inserted as raw text, so a value such as "10x" still gives well-formed XML
			// but fails the xs:decimal type declared in spr.xsd.
			File.WriteAllText(cDir + "spr.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<JednostkaInna xmlns=\"urn:spr\"><Rok>2025</Rok><Kwota>" + cKwota + "</Kwota></JednostkaInna>\n");
			File.WriteAllText(cDir + "spr.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:spr\" elementFormDefault=\"qualified\"><xs:element name=\"JednostkaInna\"><xs:complexType><xs:sequence>" +
				"<xs:element name=\"Rok\" type=\"xs:gYear\"/><xs:element name=\"Kwota\" type=\"xs:decimal\"/></xs:sequence></xs:complexType></xs:element></xs:schema>");
			// The program-specific block carries the service address, the connection string as
			// Base64 of its ASCII bytes, the working directory and the schema path.
			File.WriteAllText(cDir + "metryka_def.xml", "<Metryka><NumerIdentyfikacyjnyNIP>5213017228</NumerIdentyfikacyjnyNIP><NazwaPodmiotu>Gartevik</NazwaPodmiotu><Adres><Miejscowosc>Warszawa</Miejscowosc></Adres><DataOd>2025-01-01</DataOd><DataDo>2025-12-31</DataDo>" +
				"<Gartevik><Host>" + cAdres + "</Host><Connect64>" + Convert.ToBase64String(Encoding.ASCII.GetBytes(oSql.cConnect)) + "</Connect64><Dir>" + cDir + "</Dir><FileXsd>" + cDir + "spr.xsd</FileXsd></Gartevik>" +
				"<ListaPlikow><MetrykaPliku><NazwaPliku>spr.xml</NazwaPliku><TypDokumentu>SprFinJednostkaInnaWZlotych</TypDokumentu></MetrykaPliku></ListaPlikow></Metryka>");
			return cDir + "metryka_def.xml";
		}

		[Fact]
		public void SendSprISprGet()
		{
			string cDir = XadesXmlTests.Katalog();
			int nLog = XadesXmlTests.Log().Length;
			// A predicate of () => true clicks the window as soon as it is found; the run must end
			// with exit code 0.
			Assert.Equal(0, XadesXmlTests.Okno(() => true, "SendSpr", Metryka(cDir, "1000.00")));
			string cWysylka = XadesXmlTests.Log().Substring(nLog);
			// The reference is the first run of word characters after "referencja : " in this
			// run's log text; it is "" if no such line was written.
			string cRef = System.Text.RegularExpressions.Regex.Match(cWysylka, "referencja : (\\w+)").Groups[1].Value;
			Assert.Contains("Upo : <Potwierdzenie><NumerReferencyjny>" + cRef + "</NumerReferencyjny><NIP>5213017228</NIP><NazwaPliku>spr.xml</NazwaPliku>", cWysylka);
			// The stored SigXml content must still hold the NIP and address taken from the metrics
			// file.
			string cMetryka = (string)oSql.Wartosc("SELECT Content FROM eSprPlik WHERE Typ='SigXml'");
			Assert.Contains("<NumerIdentyfikacyjnyNIP>5213017228<", cMetryka);
			Assert.Contains("<Adres><Miejscowosc>Warszawa</Miejscowosc></Adres>", cMetryka);

			nLog = XadesXmlTests.Log().Length;
			// SprGet runs without a window. It is run once with the real reference and once with
			// an unknown one, which must produce the 400 error line.
			Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "SprGet", cAdres, cRef);
			Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "SprGet", cAdres, "nieznany");
			Assert.Contains("Upo : <Potwierdzenie><NumerReferencyjny>" + cRef + "<", XadesXmlTests.Log().Substring(nLog));
			Assert.Contains("Error : 400 - Brak wysyłki o numerze nieznany", XadesXmlTests.Log().Substring(nLog));
		}

		[Fact]
		public void SprawozdanieNiezgodneZeSchematemNieWyslane()
		{
			string cDir = XadesXmlTests.Katalog();
			int nLog = XadesXmlTests.Log().Length;
			// Only the log text written after nLog counts, so validation errors logged by earlier
			// tests cannot satisfy the predicate.
			Func<bool> lBlad = () => XadesXmlTests.Log().Length > nLog && XadesXmlTests.Log().Substring(nLog).Contains("Błąd walidacji pliku Xml");
			XadesXmlTests.OknoBledu(lBlad, "SendSpr", Metryka(cDir, "10x"));
			Assert.True(lBlad());
			// Without the transmission-start line, the invalid report was rejected before anything
			// was sent.
			Assert.DoesNotContain("Dokument inicjalizacji transmisji wysłany", XadesXmlTests.Log().Substring(nLog));
		}
	}
}
