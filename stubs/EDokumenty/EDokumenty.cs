// Stand-in for the MF e-dokumenty JPK service and its blob storage: "mono EDokumenty.exe PORT" serves at
// http://127.0.0.1:PORT/ the REST calls api/Storage/InitUploadSigned, api/Storage/FinishUpload and
// api/Storage/Status/{ref}, and the blob URLs it hands out (PUT with the SAS token it issued). Its key and
// certificate, the one the JPK key is encrypted to, are mf.key / mf.crt in its folder (made on the first start).
// An InitUpload whose XML signature (with its XPath transform) does not verify with the certificate in it is refused.
// On FinishUpload every part must have arrived with its size and MD5; the parts are decrypted (AES-256-CBC
// with the key and IV of the InitUpload), joined, unzipped and checked against the JPK's SHA-256, and the
// status then carries a UPO built from what was received.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using Zastepniki;

namespace EDokumenty
{
	class Czesc
	{
		public string cBlob, cPlik, cMd5;
		public long nDlugosc;
		public byte[] aDane;
	}

	class Sesja
	{
		public int nKod = 100;
		public string cRef, cPlik, cSha, cOpis = "Rozpoczęto sesję przesyłania plików", cSzczegoly = "", cUpo = "";
		public long nDlugosc;
		public byte[] aKlucz, aIV;
		public DateTime dKoniec;
		public List<Czesc> aCzesci = new List<Czesc>();
	}

	static class Program
	{
		const string cNs = "http://e-dokumenty.mf.gov.pl";
		static AsymmetricKeyParameter oKlucz;
		static string cAdres;
		static readonly byte[] aSekret = Guid.NewGuid().ToByteArray();
		static readonly Dictionary<string, Sesja> aSesje = new Dictionary<string, Sesja>();

		static void Main(string[] args)
		{
			Klucz(AppDomain.CurrentDomain.BaseDirectory);
			cAdres = "http://127.0.0.1:" + args[0] + "/";
			SerwerJson.Sluchaj(cAdres, "e-dokumenty JPK", Obsluz, Blad);
		}

		/// <summary>The service's RSA key and certificate: read from mf.key / mf.crt, or made and written there.</summary>
		static void Klucz(string cKat)
		{
			if (File.Exists(cKat + "mf.key") && File.Exists(cKat + "mf.crt"))
			{
				using (StreamReader oPem = File.OpenText(cKat + "mf.key"))
					oKlucz = ((AsymmetricCipherKeyPair)new PemReader(oPem).ReadObject()).Private;
				return;
			}
			AsymmetricCipherKeyPair oPara;
			File.WriteAllBytes(cKat + "mf.crt", Certyfikat.Nowy("CN=e-dokumenty zastepnik", 5, out oPara));
			using (StreamWriter oPem = File.CreateText(cKat + "mf.key"))
				new PemWriter(oPem).WriteObject(oPara);
			oKlucz = oPara.Private;
		}

		static object Blad(string cOpis)
		{
			return new { Message = cOpis, Code = 400, RequestId = Guid.NewGuid().ToString("N") };
		}

		static object Obsluz(HttpListenerContext oCtx, ref int nKod)
		{
			HttpListenerRequest oZap = oCtx.Request;
			string cSciezka = oZap.Url.AbsolutePath;
			if (oZap.HttpMethod == "PUT" && cSciezka.StartsWith("/blob/"))
				return Czesc(oCtx, cSciezka.Split('/'), ref nKod);
			string cTresc = new StreamReader(oZap.InputStream, Encoding.UTF8).ReadToEnd();
			if (oZap.HttpMethod == "POST" && cSciezka == "/api/Storage/InitUploadSigned")
				return Init(cTresc, ref nKod);
			if (oZap.HttpMethod == "POST" && cSciezka == "/api/Storage/FinishUpload")
				return Zakoncz(JObject.Parse(cTresc), ref nKod);
			if (oZap.HttpMethod == "GET" && cSciezka.StartsWith("/api/Storage/Status/"))
				return Status(cSciezka.Substring("/api/Storage/Status/".Length));
			nKod = 404;
			return Blad("Nieznane wywołanie " + oZap.HttpMethod + " " + cSciezka);
		}

		static string Pole(XmlNode oWezel, string cSciezka, XmlNamespaceManager oNs)
		{
			XmlNode oPole = oWezel.SelectSingleNode(cSciezka, oNs);
			if (oPole == null)
				throw new Exception("Brak elementu " + cSciezka + " w InitUpload");
			return oPole.InnerText;
		}

		/// <summary>
		/// The SAS signature is an HMAC over only "ref/blob" with a key made at start, whereas
		/// Azure signs a string built from the permissions, expiry, resource and other token fields
		/// with the account key.
		/// </summary>
		static string Podpis(string cRef, string cBlob)
		{
			using (HMACSHA256 oHmac = new HMACSHA256(aSekret))
				return Convert.ToBase64String(oHmac.ComputeHash(Encoding.UTF8.GetBytes(cRef + "/" + cBlob)));
		}

		/// <summary>A signed InitUpload of a JPK: the key is decrypted and an upload URL is given for each listed part.</summary>
		static object Init(string cXml, ref int nKod)
		{
			XmlDocument oDok = new XmlDocument { PreserveWhitespace = true };
			oDok.LoadXml(cXml);
			XmlNamespaceManager oNs = new XmlNamespaceManager(oDok.NameTable);
			oNs.AddNamespace("m", cNs);
			oNs.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
			XmlNode oInit = oDok.SelectSingleNode("/m:InitUpload", oNs);
			nKod = 400;
			if (oInit == null)
				return Blad("Dokument nie jest InitUpload");
			if (oInit.SelectSingleNode("ds:Signature/ds:SignatureValue", oNs) == null || oInit.SelectSingleNode("ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate", oNs) == null)
				return Blad("Dokument InitUpload nie jest podpisany");
			SignedXml oPodpis = new SignedXml(oDok);
			oPodpis.SafeCanonicalizationMethods.Add(SignedXml.XmlDsigXPathTransformUrl);
			oPodpis.LoadXml((XmlElement)oInit.SelectSingleNode("ds:Signature", oNs));
			if (!oPodpis.CheckSignature())
				return Blad("Weryfikacja podpisu InitUpload negatywna");
			if (Pole(oInit, "m:DocumentType", oNs) != "JPK")
				return Blad("Nieobsługiwany typ dokumentu " + Pole(oInit, "m:DocumentType", oNs));
			Pkcs1Encoding oRsa = new Pkcs1Encoding(new RsaEngine());
			oRsa.Init(false, oKlucz);
			byte[] aZaszyfrowany = Convert.FromBase64String(Pole(oInit, "m:EncryptionKey", oNs));
			XmlNode oDokument = oInit.SelectSingleNode("m:DocumentList/m:Document", oNs);
			Sesja oSesja = new Sesja
			{
				cRef = Guid.NewGuid().ToString("N"),
				aKlucz = oRsa.ProcessBlock(aZaszyfrowany, 0, aZaszyfrowany.Length),
				aIV = Convert.FromBase64String(Pole(oDokument, "m:FileSignatureList/m:Encryption/m:AES/m:IV", oNs)),
				cPlik = Pole(oDokument, "m:FileName", oNs),
				nDlugosc = long.Parse(Pole(oDokument, "m:ContentLength", oNs)),
				cSha = Pole(oDokument, "m:HashValue", oNs),
				dKoniec = DateTime.UtcNow.AddSeconds(900)
			};
			if (oSesja.aKlucz.Length != 32)
				return Blad("Klucz szyfrowania nie ma 256 bitów");
			foreach (XmlNode oPlik in oDokument.SelectNodes("m:FileSignatureList/m:FileSignature", oNs))
				oSesja.aCzesci.Add(new Czesc { cBlob = Guid.NewGuid().ToString("N"), cPlik = Pole(oPlik, "m:FileName", oNs), nDlugosc = long.Parse(Pole(oPlik, "m:ContentLength", oNs)), cMd5 = Pole(oPlik, "m:HashValue", oNs) });
			if (oSesja.aCzesci.Count == 0)
				return Blad("Brak listy plików w InitUpload");
			aSesje[oSesja.cRef] = oSesja;
			nKod = 200;
			string cWaznosc = Uri.EscapeDataString(oSesja.dKoniec.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			return new
			{
				ReferenceNumber = oSesja.cRef,
				TimeoutInSec = 900,
				RequestToUploadFileList = oSesja.aCzesci.Select(c => new
				{
					BlobName = c.cBlob,
					FileName = c.cPlik,
					Url = cAdres + "blob/" + oSesja.cRef + "/" + c.cBlob + "?sv=2018-03-28&sr=b&sp=w&se=" + cWaznosc + "&sig=" + Uri.EscapeDataString(Podpis(oSesja.cRef, c.cBlob)),
					Method = "PUT",
					HeaderList = new[] { new { Key = "x-ms-blob-type", Value = "BlockBlob" } }
				}).ToArray()
			};
		}

		/// <summary>PUT of one part to the blob URL given by Init (path /blob/{ref}/{blob}, SAS token in the query).</summary>
		static object Czesc(HttpListenerContext oCtx, string[] aSciezka, ref int nKod)
		{
			Sesja oSesja;
			Czesc oCzesc = null;
			if (aSciezka.Length == 4 && aSesje.TryGetValue(aSciezka[2], out oSesja))
				oCzesc = oSesja.aCzesci.FirstOrDefault(c => c.cBlob == aSciezka[3]);
			// Only the sig parameter and the session's own end time are checked, so sv, sr, sp and
			// se in the query are not validated, and no x-ms-blob-type header is required, while
			// Azure's Put Blob validates the token fields and rejects a request without that
			// header.
			if (oCzesc == null || oCtx.Request.QueryString["sig"] != Podpis(aSciezka[2], aSciezka[3]) || DateTime.UtcNow > aSesje[aSciezka[2]].dKoniec)
			{
				nKod = 403;
				return null;
			}
			MemoryStream oDane = new MemoryStream();
			oCtx.Request.InputStream.CopyTo(oDane);
			oCzesc.aDane = oDane.ToArray();
			using (MD5 oMd5 = MD5.Create())
				oCtx.Response.AddHeader("Content-MD5", Convert.ToBase64String(oMd5.ComputeHash(oCzesc.aDane)));
			oCtx.Response.AddHeader("ETag", "\"" + Guid.NewGuid().ToString("N") + "\"");
			oCtx.Response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("R"));
			nKod = 201;
			return null;
		}

		/// <summary>Closes the session: every part is checked, decrypted and joined, and the JPK inside the zip against its SHA-256.</summary>
		static object Zakoncz(JObject oZap, ref int nKod)
		{
			Sesja oSesja;
			if (!aSesje.TryGetValue((string)oZap["ReferenceNumber"], out oSesja))
			{
				nKod = 400;
				return Blad("Brak sesji " + oZap["ReferenceNumber"]);
			}
			string cBlad = Sprawdz(oSesja, oZap["AzureBlobNameList"].Select(t => (string)t).ToList());
			if (cBlad != "")
			{
				oSesja.nKod = 410;
				oSesja.cOpis = "Weryfikacja negatywna - przesłane pliki są niekompletne lub uszkodzone";
				oSesja.cSzczegoly = cBlad;
				nKod = 400;
				return Blad(cBlad);
			}
			oSesja.nKod = 200;
			oSesja.cOpis = "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO";
			oSesja.cUpo = "<Potwierdzenie><NumerReferencyjny>" + oSesja.cRef + "</NumerReferencyjny><NazwaPliku>" + System.Security.SecurityElement.Escape(oSesja.cPlik) +
				"</NazwaPliku><SkrotDokumentu algorytm=\"SHA-256\">" + oSesja.cSha + "</SkrotDokumentu><DataWplyniecia>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataWplyniecia></Potwierdzenie>";
			return new { };
		}

		static string Sprawdz(Sesja oSesja, List<string> aBloby)
		{
			MemoryStream oZip = new MemoryStream();
			foreach (Czesc oCzesc in oSesja.aCzesci)
			{
				if (!aBloby.Contains(oCzesc.cBlob) || oCzesc.aDane == null)
					return "Brak pliku " + oCzesc.cPlik;
				if (oCzesc.aDane.Length != oCzesc.nDlugosc)
					return "Niezgodna długość pliku " + oCzesc.cPlik;
				using (MD5 oMd5 = MD5.Create())
					if (Convert.ToBase64String(oMd5.ComputeHash(oCzesc.aDane)) != oCzesc.cMd5)
						return "Niezgodny skrót MD5 pliku " + oCzesc.cPlik;
				using (Aes oAes = Aes.Create())
				{
					oAes.Key = oSesja.aKlucz;
					oAes.IV = oSesja.aIV;
					byte[] aJawne = oAes.CreateDecryptor().TransformFinalBlock(oCzesc.aDane, 0, oCzesc.aDane.Length);
					oZip.Write(aJawne, 0, aJawne.Length);
				}
			}
			oZip.Position = 0;
			using (ZipArchive oArchiwum = new ZipArchive(oZip))
			{
				ZipArchiveEntry oPlik = oArchiwum.GetEntry(oSesja.cPlik);
				if (oPlik == null)
					return "Brak pliku " + oSesja.cPlik + " w archiwum";
				MemoryStream oJpk = new MemoryStream();
				using (Stream oStrumien = oPlik.Open())
					oStrumien.CopyTo(oJpk);
				using (SHA256 oSha = SHA256.Create())
					if (oJpk.Length != oSesja.nDlugosc || Convert.ToBase64String(oSha.ComputeHash(oJpk.ToArray())) != oSesja.cSha)
						return "Niezgodny skrót SHA-256 dokumentu " + oSesja.cPlik;
			}
			return "";
		}

		static object Status(string cRef)
		{
			Sesja oSesja;
			if (!aSesje.TryGetValue(cRef, out oSesja))
				return new { Code = 300, Description = "Brak sesji o numerze referencyjnym " + cRef, Details = "", Timestamp = DateTime.Now.ToString("s"), Upo = "" };
			return new { Code = oSesja.nKod, Description = oSesja.cOpis, Details = oSesja.cSzczegoly, Timestamp = DateTime.Now.ToString("s"), Upo = oSesja.cUpo };
		}
	}
}
