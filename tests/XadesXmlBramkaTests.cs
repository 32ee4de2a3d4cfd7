/*
 * Sends a declaration to a gateway server started on a free loopback port for each test, then
 * fetches its receipt by the returned reference. A second test sends a batch of PIT declarations
 * from one file. Results are read from children of the root of the XML files the program writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	/// <summary>e-Deklaracje through the gateway stand-in (stubs/Bramka) on loopback.</summary>
	public class XadesXmlBramkaTests : IDisposable
	{
		private readonly Process oBramka;
		private readonly string cAdres;

		public XadesXmlBramkaTests()
		{
			int nPort = Pomoc.Port();
			oBramka = Pomoc.Start("stubs/Bramka", "Bramka.exe", nPort.ToString());
			cAdres = "http://127.0.0.1:" + nPort + "/";
			// Waits for the server's first line of output before any test uses it.
			oBramka.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			oBramka.Kill();
			oBramka.Dispose();
		}

		/// <summary>The text of one child of a result file's root.</summary>
		internal static string Pole(string cPlik, string cNazwa)
		{
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(cPlik);
			// Indexing an XmlElement by name returns its first child with that name, or null if
			// there is none, so a missing child makes this throw.
			return oDoc.DocumentElement[cNazwa].InnerText;
		}

		[Fact]
		public void WysylkaIOdbiorUpo()
		{
			string cDir = XadesXmlTests.Katalog();
			// Okno is expected to return 6 for the send. ret.xml must hold code 301 and the
			// reference number used below.
			Assert.Equal(6, XadesXmlTests.Okno(() => true, "Send", cAdres, cDir + "dek.xml", cDir + "ret.xml"));
			Assert.Equal("301", Pole(cDir + "ret.xml", "KodOdp"));
			string cRef = Pole(cDir + "ret.xml", "RefId");
			Assert.Equal(2, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "Get", cAdres, cRef, cDir + "upo.xml"));
			Assert.Equal("200", Pole(cDir + "upo.xml", "KodOdp"));
			Assert.Contains("<NumerReferencyjny>" + cRef + "</NumerReferencyjny>", Pole(cDir + "upo.xml", "Upo"));
			Stopwatch oCzas = Stopwatch.StartNew();
			// An unknown reference must still produce a result file, with code 300, within 15 s.
			Assert.Equal(2, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "Get", cAdres, "nieznany", cDir + "brak.xml"));
			Assert.InRange(oCzas.Elapsed.TotalSeconds, 0, 15);
			Assert.Equal("300", Pole(cDir + "brak.xml", "KodOdp"));
		}

		[Fact]
		public void WysylkaPitXml()
		{
			string cDir = XadesXmlTests.Katalog();
			// A template with a {0} placeholder for the Id and the first name. It wraps the part
			// of XadesXmlTests.cDek that starts at its Deklaracja element, and two copies make the
			// batch.
			string cPit = "<DanePit Id=\"{0}\"><Nazwisko>Nowak</Nazwisko><Imie>Anna{0}</Imie><Pit>" + XadesXmlTests.cDek.Substring(XadesXmlTests.cDek.IndexOf("<Deklaracja")) + "</Pit></DanePit>";
			File.WriteAllText(cDir + "pit.xml", "<PitXml><Host>" + cAdres + "</Host>" + string.Format(cPit, 1) + string.Format(cPit, 2) + "</PitXml>");
			XadesXmlTests.Okno(() => true, "PitXml", cDir + "pit.xml");
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(cDir + "pit.xml");
			// Each DanePit in the same file must get a Wynik with code 301 and a 32-character
			// reference; the count check below makes sure both entries got one.
			foreach (XmlElement oWynik in oDoc.SelectNodes("/PitXml/DanePit/Wynik"))
			{
				Assert.Equal("301", oWynik.GetAttribute("Kod"));
				Assert.Equal(32, oWynik.GetAttribute("RefId").Length);
			}
			Assert.Equal(2, oDoc.SelectNodes("/PitXml/DanePit/Wynik").Count);
		}
	}
}
