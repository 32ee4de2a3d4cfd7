// Stand-in for the e-Sprawozdania API: "mono ESprawozdania.exe PORT" serves at http://127.0.0.1:PORT/ the calls
// init (signed metrics of a financial report: a Metryka with its file list and an XML signature that verifies), a PUT of the
// encrypted package to the URL init gave, finish (reference number and the package's names) and status/{ref}.
// On finish the upload must be there, whole AES blocks, under the names the finish request gives; the status then
// carries a UPO built from the metrics and what was received, or the reason of the refusal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Zastepniki;

namespace ESprawozdania
{
	class Wysylka
	{
		public string cRef, cNip, cPlik, cSkrot, cKod = "100", cOpis = "Oczekiwanie na przesłanie pliku", cUpo;
		public byte[] aDane;
	}

	static class Program
	{
		static string cAdres;
		static readonly Dictionary<string, Wysylka> aWysylki = new Dictionary<string, Wysylka>();

		static void Main(string[] args)
		{
			cAdres = "http://127.0.0.1:" + args[0] + "/";
			SerwerJson.Sluchaj(cAdres, "e-Sprawozdania", Obsluz, cOpis => Wyjatek("", cOpis));
		}

		static object Wyjatek(string cRef, string cOpis)
		{
			return new { ServiceCode = "ESPR", ServiceName = "e-Sprawozdania", ReferenceNumber = cRef, Timestamp = DateTime.Now.ToString("s"), Exceptions = new { Exception = new[] { new { ExceptionCode = 400, ExceptionDescription = cOpis } } } };
		}

		static object Obsluz(HttpListenerContext oCtx, ref int nKod)
		{
			HttpListenerRequest oZap = oCtx.Request;
			string[] aSciezka = oZap.Url.AbsolutePath.Trim('/').Split('/');
			Wysylka oWysylka = null;
			if (aSciezka.Length == 2)
				aWysylki.TryGetValue(aSciezka[1], out oWysylka);
			if (oZap.HttpMethod == "PUT" && aSciezka[0] == "upload" && oWysylka != null && oWysylka.cKod == "100")
			{
				MemoryStream oDane = new MemoryStream();
				oZap.InputStream.CopyTo(oDane);
				oWysylka.aDane = oDane.ToArray();
				return "";
			}
			if (oZap.HttpMethod == "GET" && aSciezka[0] == "status")
				return oWysylka == null ? Wyjatek("", "Brak wysyłki o numerze " + aSciezka[1])
					: new { ReferenceNumber = oWysylka.cRef, Timestamp = DateTime.Now.ToString("s"), Code = oWysylka.cKod, Details = oWysylka.cOpis, UPO = oWysylka.cUpo == null ? null : new { value = oWysylka.cUpo } };
			XmlDocument oDok = new XmlDocument { PreserveWhitespace = true };
			oDok.Load(oZap.InputStream);
			if (oZap.HttpMethod == "POST" && aSciezka[0] == "init")
				return Init(oDok, ref nKod);
			if (oZap.HttpMethod == "POST" && aSciezka[0] == "finish")
				return Zakoncz(oDok, ref nKod);
			nKod = 404;
			return Wyjatek("", "Nieznane wywołanie " + oZap.HttpMethod + " " + oZap.Url.AbsolutePath);
		}

		/// <summary>Signed metrics: a Metryka with NIP and one file (name, MD5 digest), and an XML signature with its certificate.</summary>
		static object Init(XmlDocument oDok, ref int nKod)
		{
			XmlNamespaceManager oNs = new XmlNamespaceManager(oDok.NameTable);
			oNs.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
			nKod = 400;
			if (oDok.SelectSingleNode("/Metryka/ds:Signature/ds:SignatureValue", oNs) == null || oDok.SelectSingleNode("/Metryka/ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate", oNs) == null)
				return Wyjatek("", "Metryka nie jest podpisana");
			SignedXml oPodpis = new SignedXml(oDok);
			oPodpis.SafeCanonicalizationMethods.Add(SignedXml.XmlDsigXPathTransformUrl);
			oPodpis.LoadXml((XmlElement)oDok.SelectSingleNode("/Metryka/ds:Signature", oNs));
			if (!oPodpis.CheckSignature())
				return Wyjatek("", "Weryfikacja podpisu metryki negatywna");
			XmlNode oPlik = oDok.SelectSingleNode("/Metryka/ListaPlikow/MetrykaPliku");
			string cNip = oDok.SelectSingleNode("/Metryka/NumerIdentyfikacyjnyNIP")?.InnerText ?? "";
			if (cNip.Length != 10 || oPlik == null || oPlik["NazwaPliku"] == null || oPlik["SkrotPliku"] == null)
				return Wyjatek("", "Metryka bez numeru NIP lub bez opisu pliku");
			Wysylka oWysylka = new Wysylka { cRef = Guid.NewGuid().ToString("N"), cNip = cNip, cPlik = oPlik["NazwaPliku"].InnerText, cSkrot = oPlik["SkrotPliku"].InnerText };
			aWysylki[oWysylka.cRef] = oWysylka;
			nKod = 200;
			return new { ReferenceNumber = oWysylka.cRef, Timestamp = DateTime.Now.ToString("s"), PackageSignature = new { FileSignatureList = new { FileSignature = new { URL = cAdres + "upload/" + oWysylka.cRef } } } };
		}

		/// <summary>Closes a submission: the package must have arrived whole (AES blocks) under the names the request gives.</summary>
		static object Zakoncz(XmlDocument oDok, ref int nKod)
		{
			string cRef = oDok.DocumentElement["ReferenceNumber", oDok.DocumentElement.NamespaceURI]?.InnerText ?? "";
			Wysylka oWysylka;
			if (!aWysylki.TryGetValue(cRef, out oWysylka))
			{
				nKod = 400;
				return Wyjatek(cRef, "Brak wysyłki o numerze " + cRef);
			}
			string cPaczka = "", cPlik = "";
			foreach (XmlElement e in oDok.GetElementsByTagName("*"))
				if (e.LocalName == "PackageName") cPaczka = e.InnerText;
				else if (e.LocalName == "FileName") cPlik = e.InnerText;
			if (oWysylka.aDane == null || oWysylka.aDane.Length == 0 || oWysylka.aDane.Length % 16 != 0 || cPaczka == "" || cPlik == "")
			{
				oWysylka.cKod = "410";
				oWysylka.cOpis = oWysylka.aDane == null ? "Nie przesłano pliku sprawozdania" : "Przesłany plik nie jest zaszyfrowaną paczką";
				return Wyjatek(cRef, oWysylka.cOpis);
			}
			string cSkrot;
			using (MD5 oMd5 = MD5.Create())
				cSkrot = Convert.ToBase64String(oMd5.ComputeHash(oWysylka.aDane));
			oWysylka.cKod = "200";
			oWysylka.cOpis = "Sprawozdanie przyjęte";
			oWysylka.cUpo = "<Potwierdzenie><NumerReferencyjny>" + cRef + "</NumerReferencyjny><NIP>" + oWysylka.cNip + "</NIP><NazwaPliku>" + System.Security.SecurityElement.Escape(oWysylka.cPlik) +
				"</NazwaPliku><SkrotPliku algorytm=\"MD5\">" + oWysylka.cSkrot + "</SkrotPliku><Paczka nazwa=\"" + System.Security.SecurityElement.Escape(cPlik) + "\" rozmiar=\"" + oWysylka.aDane.Length +
				"\" skrotMD5=\"" + cSkrot + "\"/><DataWplyniecia>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataWplyniecia></Potwierdzenie>";
			return new { ReferenceNumber = cRef, Timestamp = DateTime.Now.ToString("s") };
		}
	}
}
