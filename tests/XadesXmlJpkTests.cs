/*
 * Sends a JPK file through an e-dokumenty server started on a free loopback port for each test,
 * with a SQL server from the shared Baza fixture recording sessions and files. The send writes the
 * session reference to JpkSesja.Txt and to the database, and JpkGet then fetches the receipt for
 * it. A second upload is started directly over HTTP with the stored signed request and finished
 * with no parts, to check that the refusal is reported. Further tests check that a file failing
 * its schema is not sent, and that AesEncrypt splits files and encrypts data that standard AES
 * decrypts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	/// <summary>JPK through the stand-in of the e-dokumenty service (stubs/EDokumenty) and the SQL stand-in.</summary>
	public class XadesXmlJpkTests : IDisposable, IClassFixture<XadesXmlVatTests.Baza>
	{
		/// <summary>
		/// A minimal JPK document. Definicja replaces its amount to make a file that is valid or
		/// invalid against the schema it writes.
		/// </summary>
		private const string cJpk = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<JPK xmlns=\"http://jpk.mf.gov.pl/wzor/2022/02/17/02171/\"><Naglowek><Rok>2026</Rok></Naglowek><Kwota>123.45</Kwota></JPK>\n";
		private readonly Process oUsluga;
		private readonly string cAdres;
		private readonly SqlSerwer oSql;

		/// <summary>
		/// The SQL server comes from the class fixture and is shared by the tests of this class,
		/// while the HTTP server is started anew for each test.
		/// </summary>
		public XadesXmlJpkTests(XadesXmlVatTests.Baza oBaza)
		{
			oSql = oBaza;
			int nPort = Pomoc.Port();
			oUsluga = Pomoc.Start("stubs/EDokumenty", "EDokumenty.exe", nPort.ToString());
			cAdres = "http://127.0.0.1:" + nPort;
			oUsluga.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			oUsluga.Kill();
			oUsluga.Dispose();
		}

		/// <summary>A JPK file, its schema and the JpkSend definition naming them, the stand-in and the SQL stand-in.</summary>
		private string Definicja(string cDir, string cKwota)
		{
			File.WriteAllText(cDir + "jpk.xml", cJpk.Replace("123.45", cKwota));
			// The schema requires Rok as a year and Kwota as a decimal, so an amount such as 12x
			// fails validation.
			File.WriteAllText(cDir + "jpk.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://jpk.mf.gov.pl/wzor/2022/02/17/02171/\" elementFormDefault=\"qualified\">" +
				"<xs:element name=\"JPK\"><xs:complexType><xs:sequence><xs:element name=\"Naglowek\"><xs:complexType><xs:sequence><xs:element name=\"Rok\" type=\"xs:gYear\"/></xs:sequence></xs:complexType></xs:element>" +
				"<xs:element name=\"Kwota\" type=\"xs:decimal\"/></xs:sequence></xs:complexType></xs:element></xs:schema>");
			// The connection string travels Base64 encoded in Connect64, and CrtFile points at a
			// certificate file in the server's build folder.
			File.WriteAllText(cDir + "def.xml", "<JpkSend><Kod>JPK_V7M (2)</Kod><Typ>JPK_VAT</Typ><Schema>1-0E</Schema><File>" + cDir + "jpk.xml</File><Host>" + cAdres + "</Host><CrtFile>" +
				Path.Combine(Pomoc.Katalog("stubs/EDokumenty"), "mf.crt") + "</CrtFile><Connect64>" + Convert.ToBase64String(Encoding.ASCII.GetBytes(oSql.cConnect)) +
				"</Connect64><Dir>" + cDir + "</Dir><FileXsd>" + cDir + "jpk.xsd</FileXsd></JpkSend>");
			return cDir + "def.xml";
		}

		internal static string Wyslij(string cUrl, string cTresc)
		{
			// Returns the body even for an error status: UploadString throws WebException on
			// failure, and the body is then read from e.Response.
			using (WebClient oWeb = new WebClient())
				try { return oWeb.UploadString(cUrl, cTresc); }
				catch (WebException e) { return new StreamReader(e.Response.GetResponseStream()).ReadToEnd(); }
		}

		[Fact]
		public void SendJpkIJpkGet()
		{
			string cDir = XadesXmlTests.Katalog();
			Assert.Equal(0, XadesXmlTests.Okno(() => true, "SendJpk", Definicja(cDir, "123.45")));
			string cRef = File.ReadAllText(cDir + "JpkSesja.Txt");
			// Wartosc returns the raw column value, so the session code is compared as a string
			// and the count as an int.
			Assert.Equal("200", oSql.Wartosc("SELECT Kod FROM JpkSesja WHERE ReferenceNumber='" + cRef + "'"));
			Assert.Equal(1, oSql.Wartosc("SELECT COUNT(*) FROM JpkPlik WHERE Typ='Coded' AND ReferenceNumber='" + cRef + "'"));
			// JpkGet is expected to exit with 6, and the receipt must name both the reference and
			// the original file name.
			Assert.Equal(6, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "JpkGet", cAdres, cRef, cDir + "upo.xml"));
			Assert.Equal("200", XadesXmlBramkaTests.Pole(cDir + "upo.xml", "KodOdp"));
			Assert.Contains("<NumerReferencyjny>" + cRef + "</NumerReferencyjny><NazwaPliku>jpk.xml</NazwaPliku>", XadesXmlBramkaTests.Pole(cDir + "upo.xml", "Upo"));

			// the same signed InitUpload, finished with no part sent: the stand-in's refusal reaches JpkGet
			string cInit = Encoding.UTF8.GetString((byte[])oSql.Wartosc("SELECT Content FROM JpkPlik WHERE Typ='SigXml' AND ReferenceNumber='" + cRef + "'"));
			// Pulls the new session's ReferenceNumber out of the JSON reply with a regex.
			string cNowy = System.Text.RegularExpressions.Regex.Match(Wyslij(cAdres + "/api/Storage/InitUploadSigned", cInit), "\"ReferenceNumber\":\"(\\w+)\"").Groups[1].Value;
			// Finishing with an empty AzureBlobNameList must be refused, with a message naming the
			// missing first part.
			Assert.Contains("Brak pliku jpk.xml.zip.001", Wyslij(cAdres + "/api/Storage/FinishUpload", "{\"ReferenceNumber\":\"" + cNowy + "\",\"AzureBlobNameList\":[]}"));
			// The log length is taken before the run, so only text written by this JpkGet is
			// searched.
			int nLog = XadesXmlTests.Log().Length;
			Assert.Equal(6, Pomoc.Uruchom("003_XadesXml", "XadesXml.exe", "JpkGet", cAdres, cNowy, cDir + "upo2.xml"));
			Assert.Equal("410", XadesXmlBramkaTests.Pole(cDir + "upo2.xml", "KodOdp"));
			Assert.Contains("Status : 410", XadesXmlTests.Log().Substring(nLog));
		}

		[Fact]
		public void JpkNiezgodnyZeSchematemNieWyslany()
		{
			string cDir = XadesXmlTests.Katalog();
			int nLog = XadesXmlTests.Log().Length;
			// True once text appended to the log since the start contains the validation error. It
			// is passed to OknoBledu and checked again after OknoBledu returns.
			Func<bool> lBlad = () => XadesXmlTests.Log().Length > nLog && XadesXmlTests.Log().Substring(nLog).Contains("Błąd walidacji pliku Xml");
			XadesXmlTests.OknoBledu(lBlad, "SendJpk", Definicja(cDir, "12x"));
			Assert.True(lBlad());
			Assert.DoesNotContain("Dokument wysłany", XadesXmlTests.Log().Substring(nLog));
			// A missing session file means the send never started.
			Assert.False(File.Exists(cDir + "JpkSesja.Txt"));
		}

		/// <summary>AesEncrypt: parts of the given size that join back to the file, and a part that decrypts back with the key and vector sent.</summary>
		[Fact]
		public void SzyfrowanieIPodzial()
		{
			// Loads the built program as an assembly and drives AesEncrypt through reflection.
			Assembly oXades = Assembly.LoadFrom(Path.Combine(XadesXmlTests.cKat, "XadesXml.exe"));
			object oAes = Activator.CreateInstance(oXades.GetType("XadesXml.AesEncrypt"));
			string cPlik = Path.GetTempFileName();
			byte[] aDane = new byte[2500];
			// The fixed seed 7 gives the same 2500 bytes on every run.
			new Random(7).NextBytes(aDane);
			File.WriteAllBytes(cPlik, aDane);
			System.Collections.Generic.List<string> aCzesci = (System.Collections.Generic.List<string>)Pomoc.Wywolaj(oAes, "SplitFile", cPlik, 1000);
			// A split size of 1000 on 2500 bytes gives parts of 1000, 1000 and 500 bytes, which
			// must rejoin into the original data.
			Assert.Equal(new long[] { 1000, 1000, 500 }, aCzesci.ConvertAll(c => new FileInfo(c).Length).ToArray());
			MemoryStream oRazem = new MemoryStream();
			aCzesci.ForEach(c => { byte[] a = File.ReadAllBytes(c); oRazem.Write(a, 0, a.Length); });
			Assert.Equal(aDane, oRazem.ToArray());

			string cKlucz = (string)Pomoc.Wywolaj(oAes, "RandomString", 32);
			// CreateKey gets the random string and 32. The test then uses the string's UTF-8 bytes
			// as the decryption key.
			Pomoc.Wywolaj(oAes, "CreateKey", cKlucz, 32);
			byte[] aSzyfr = (byte[])Pomoc.Wywolaj(oAes, "AES_Encrypt", aDane);
			// 2500 bytes padded up to the next 16-byte block give 157 × 16 = 2512, as PKCS7
			// padding does.
			Assert.Equal(2512, aSzyfr.Length);
			using (Aes oOdszyfruj = Aes.Create())
			{
				oOdszyfruj.Key = Encoding.UTF8.GetBytes(cKlucz);
				// The IV of the last encryption is read, Base64 encoded, from the field
				// LastVector. Decryption uses the default mode and padding of Aes.Create.
				oOdszyfruj.IV = Convert.FromBase64String(Pomoc.Pole<string>(oAes, "LastVector"));
				Assert.Equal(aDane, oOdszyfruj.CreateDecryptor().TransformFinalBlock(aSzyfr, 0, aSzyfr.Length));
			}
		}
	}
}
