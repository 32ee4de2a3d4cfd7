// Stand-in for the e-Deklaracje gateway: "mono Bramka.exe PORT" serves the SOAP operations
// sendDocument and requestUPO at http://127.0.0.1:PORT/. A document must be signed XML (an XML
// signature that verifies); it gets a reference number and is "processed" on the first requestUPO
// (302), after which the UPO is built from what was received: reference number, SHA-256 digest, date.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Bramka
{
	class Dokument
	{
		public byte[] aTresc;
		public DateTime dPrzyjety;
		public int nPytan;
	}

	static class Program
	{
		const string cNs = "https://bramka.e-deklaracje.mf.gov.pl/xsd";
		static readonly Dictionary<string, Dokument> aDokumenty = new Dictionary<string, Dokument>();

		static void Main(string[] args)
		{
			HttpListener oSerwer = new HttpListener();
			oSerwer.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			oSerwer.Start();
			Console.WriteLine("Bramka e-Deklaracji: http://127.0.0.1:" + args[0] + "/");
			while (true)
			{
				HttpListenerContext oCtx = oSerwer.GetContext();
				string cOdp;
				try
				{
					XmlDocument oZap = new XmlDocument();
					oZap.Load(oCtx.Request.InputStream);
					XmlElement oOp = (XmlElement)oZap.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
					cOdp = oOp.LocalName == "sendDocument" ? Wyslij(Pole(oOp, "document"))
						: oOp.LocalName == "requestUPO" ? Upo(Pole(oOp, "refId"))
						: Blad("Nieznana operacja " + oOp.LocalName);
				}
				catch (Exception e)
				{
					cOdp = Blad(e.Message);
				}
				byte[] aOdp = Encoding.UTF8.GetBytes(cOdp);
				// Faults go out with HTTP 200 here. SOAP 1.1 servers send faults with status 500,
				// so the client's WebException path is never taken against this stub.
				oCtx.Response.ContentType = "text/xml; charset=utf-8";
				oCtx.Response.OutputStream.Write(aOdp, 0, aOdp.Length);
				oCtx.Response.Close();
			}
		}

		static string Pole(XmlElement oOp, string cNazwa)
		{
			XmlNodeList a = oOp.GetElementsByTagName(cNazwa, cNs);
			return a.Count > 0 ? a[0].InnerText : "";
		}

		static string Koperta(string cOperacja, params string[] aPola)
		{
			StringBuilder oSb = new StringBuilder();
			for (int i = 0; i + 1 < aPola.Length; i += 2)
				oSb.Append("<" + aPola[i] + ">" + System.Security.SecurityElement.Escape(aPola[i + 1]) + "</" + aPola[i] + ">");
			return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><" + cOperacja + " xmlns=\"" + cNs + "\">" +
				oSb + "</" + cOperacja + "></soapenv:Body></soapenv:Envelope>";
		}

		static string Blad(string cOpis)
		{
			return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" +
				System.Security.SecurityElement.Escape(cOpis) + "</faultstring></soapenv:Fault></soapenv:Body></soapenv:Envelope>";
		}

		/// <summary>Accepts a document whose XML signature verifies; anything else is refused with status 408.</summary>
		static string Wyslij(string cBase64)
		{
			byte[] aTresc = Convert.FromBase64String(cBase64);
			XmlDocument oDok = new XmlDocument { PreserveWhitespace = true };
			try
			{
				oDok.LoadXml(Encoding.UTF8.GetString(aTresc));
			}
			catch (XmlException e)
			{
				return Koperta("sendDocumentResponse", "refId", "", "status", "408", "statusOpis", "Dokument nie jest poprawnym XML: " + e.Message);
			}
			XmlNodeList aPodpisy = oDok.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (aPodpisy.Count == 0)
				return Koperta("sendDocumentResponse", "refId", "", "status", "408", "statusOpis", "Dokument nie jest podpisany");
			SignedXml oPodpis = new SignedXml(oDok);
			oPodpis.LoadXml((XmlElement)aPodpisy[0]);
			if (!oPodpis.CheckSignature())
				return Koperta("sendDocumentResponse", "refId", "", "status", "409", "statusOpis", "Weryfikacja podpisu negatywna");
			string cRef = Guid.NewGuid().ToString("N");
			lock (aDokumenty)
				aDokumenty[cRef] = new Dokument { aTresc = aTresc, dPrzyjety = DateTime.Now };
			return Koperta("sendDocumentResponse", "refId", cRef, "status", "301", "statusOpis", "Dokument w trakcie przetwarzania, sprawdź wynik następnej weryfikacji dokumentu");
		}

		/// <summary>302 on the first question, then 200 with the UPO; 300 for an unknown number.</summary>
		static string Upo(string cRef)
		{
			Dokument oDok;
			lock (aDokumenty)
				if (!aDokumenty.TryGetValue(cRef, out oDok))
					return Koperta("requestUPOResponse", "upo", "", "status", "300", "statusOpis", "Brak dokumentu");
			if (oDok.nPytan++ == 0)
				return Koperta("requestUPOResponse", "upo", "", "status", "302", "statusOpis", "Dokument wstępnie przetworzony, sprawdź wynik następnej weryfikacji dokumentu");
			string cSkrot;
			using (SHA256 oSha = SHA256.Create())
				cSkrot = Convert.ToBase64String(oSha.ComputeHash(oDok.aTresc));
			string cUpo = "<Potwierdzenie><NumerReferencyjny>" + cRef + "</NumerReferencyjny><SkrotDokumentu algorytm=\"SHA-256\">" + cSkrot +
				"</SkrotDokumentu><DataWplyniecia>" + oDok.dPrzyjety.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataWplyniecia></Potwierdzenie>";
			return Koperta("requestUPOResponse", "upo", cUpo, "status", "200", "statusOpis", "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO");
		}
	}
}
