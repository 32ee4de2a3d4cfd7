/*
 * Tests the GetVat and CheckVat commands of XadesXml against a local VAT-status service process
 * started for each test. The program is pointed at the service through the SPRAWDZ_VAT environment
 * variable, which the constructor sets in the test process. Baza creates the database from the
 * program's schema script. It is also the class fixture of the e-Sprawozdania tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	/// <summary>VAT status through the stand-in of the MF service (stubs/SprawdzVat) and the SQL stand-in.</summary>
	public class XadesXmlVatTests : IDisposable, IClassFixture<XadesXmlVatTests.Baza>
	{
		public class Baza : SqlSerwer { public Baza() : base("003_XadesXml/src/Schemat.sql") { } }

		private readonly Process oUsluga;
		private readonly Baza oSql;

		public XadesXmlVatTests(Baza oBaza)
		{
			oSql = oBaza;
			int nPort = Pomoc.Port();
			oUsluga = Pomoc.Start("stubs/SprawdzVat", "SprawdzVat.exe", nPort.ToString());
			// Every test overwrites the variable with its own port before any program run.
			Environment.SetEnvironmentVariable("SPRAWDZ_VAT", "http://127.0.0.1:" + nPort + "/");
			oUsluga.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			oUsluga.Kill();
			oUsluga.Dispose();
		}

		private string Zapytanie(string cDir, string cUser, string cDelete, params string[] aNip)
		{
			// The query names the connection, the user (later found in the Oper column), the
			// result path and the Delete flag; each NIP becomes one Nip element.
			File.WriteAllText(cDir + "vat.xml", "<CheckVat><Header><SqlConnect>" + oSql.cConnect + "</SqlConnect><User>" + cUser + "</User><Wynik>" + cDir +
				"wynik.xml</Wynik><Delete>" + cDelete + "</Delete><View>ALL</View></Header><Data>" + string.Concat(Array.ConvertAll(aNip, n => "<Nip>" + n + "</Nip>")) + "</Data></CheckVat>");
			return cDir + "vat.xml";
		}

		[Fact]
		public void GetVatPierwszyNip()
		{
			string cDir = XadesXmlTests.Katalog();
			// With Delete set to TAK, the result holds only the first NIP and its status, and the
			// query file must be deleted.
			string cZap = Zapytanie(cDir, "getvat", "TAK", "5213017228", "5260250274");
			Assert.Equal(0, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "GetVat", cZap));
			XmlDocument oWynik = new XmlDocument();
			oWynik.Load(cDir + "wynik.xml");
			Assert.Equal("5213017228", oWynik.DocumentElement["Nip"].InnerText);
			Assert.Equal("Z", oWynik.DocumentElement["Kod"].InnerText);
			Assert.False(File.Exists(cZap));
			Assert.Equal("Z", oSql.Wartosc("SELECT [Status] FROM NipCheck WHERE Oper='getvat'"));
		}

		[Fact]
		public void CheckVatKazdyNip()
		{
			string cDir = XadesXmlTests.Katalog();
			// With NIE, all four NIPs must be stored under Oper 'checkvat'; the last one is
			// expected with status I.
			string cZap = Zapytanie(cDir, "checkvat", "NIE", "5260250274", "7740001454", "5213017228", "5260250275");
			int nLog = XadesXmlTests.Log().Length;
			// Waits until the result for the third NIP has been logged.
			XadesXmlTests.Okno(() => XadesXmlTests.Log().Length > nLog && XadesXmlTests.Log().Substring(nLog).Contains("5213017228 ->"), "CheckVat", cZap);
			Assert.Contains("5213017228 -> Z", XadesXmlTests.Log().Substring(nLog));
			Assert.Equal(4, oSql.Wartosc("SELECT COUNT(*) FROM NipCheck WHERE Oper='checkvat'"));
			Assert.Equal("I", oSql.Wartosc("SELECT [Status] FROM NipCheck WHERE Oper='checkvat' AND Nip='5260250275'"));
		}
	}
}
