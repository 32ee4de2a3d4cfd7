// Stand-in for the bank's SOAP service: "mono PekaoBank.exe PORT [server.pfx]" listens on localhost:PORT over TLS,
// with the server certificate of bank.pfx beside it (password "bank"; tests/certyfikat.sh makes it and has Mono
// trust it), and asks every client for its certificate. SOAPAction DomesticTransfer takes a transfer order (the
// Document of Przelew.xsd in the Body of a SOAP Envelope) that must be valid and carry an XML signature that verifies,
// and answers with the bank's id and status; GetStatement answers with a statement (XML or PDF, base64 in RptFile)
// of the transfers it accepted for the account and the year/month asked for. A refused call gets a SOAP Fault (500).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace PekaoBank
{
	class Przelew
	{
		public string cId, cRachunek, cOdbiorca, cRachunekOdbiorcy, cTytul, cKwota, cWaluta, cKlient;
		public DateTime dData;
	}

	static class Program
	{
		const string cPain = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.03";
		/// <summary>
		/// Accepted transfers live only in this process's memory, so a restart empties every
		/// statement, unlike a bank, which keeps its bookings.
		/// </summary>
		static readonly List<Przelew> aPrzelewy = new List<Przelew>();
		static readonly XmlSchemaSet oSchemat = new XmlSchemaSet();

		static void Main(string[] args)
		{
			string cKat = AppDomain.CurrentDomain.BaseDirectory;
			X509Certificate2 oCert = new X509Certificate2(args.Length > 1 ? args[1] : cKat + "bank.pfx", "bank");
			oSchemat.Add(cPain, cKat + "Przelew.xsd");
			TcpListener oSerwer = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			oSerwer.Start();
			Console.WriteLine("Bank: https://localhost:" + args[0] + "/pekao-ccs/ccs00101");
			while (true)
				using (TcpClient oKlient = oSerwer.AcceptTcpClient())
					try
					{
						Obsluz(oKlient, oCert);
					}
					catch (Exception e)
					{
						Console.WriteLine("Połączenie przerwane: " + e.Message);
					}
		}

		/// <summary>One HTTP request over TLS: the client must show a certificate; the answer closes the connection.</summary>
		static void Obsluz(TcpClient oKlient, X509Certificate2 oCert)
		{
			string cKlient = null;
			using (SslStream oSsl = new SslStream(oKlient.GetStream(), false, (s, c, ch, e) => (cKlient = c?.Subject) != null))
			{
				oSsl.AuthenticateAsServer(oCert, true, SslProtocols.Tls12, false);
				Dictionary<string, string> aNaglowki = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				string cLinia = Linia(oSsl);
				for (string c = Linia(oSsl); c != ""; c = Linia(oSsl))
					aNaglowki[c.Substring(0, c.IndexOf(':'))] = c.Substring(c.IndexOf(':') + 1).Trim();
				if (aNaglowki.ContainsKey("Expect"))
					Wyslij(oSsl, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
				byte[] aTresc = new byte[aNaglowki.ContainsKey("Content-Length") ? int.Parse(aNaglowki["Content-Length"]) : 0];
				for (int n = 0; n < aTresc.Length; )
					n += oSsl.Read(aTresc, n, aTresc.Length - n);
				string cAkcja = aNaglowki.ContainsKey("SOAPAction") ? aNaglowki["SOAPAction"].Trim('"') : "";
				int nKod = 200;
				string cOdp;
				try
				{
					XmlDocument oDok = new XmlDocument { PreserveWhitespace = true };
					oDok.LoadXml(Encoding.UTF8.GetString(aTresc));
					cOdp = cAkcja == "DomesticTransfer" ? Przyjmij(oDok, cKlient)
						: cAkcja == "GetStatement" ? Wyciag(oDok)
						: throw new Exception("Nieznana operacja " + cAkcja + " (" + cLinia + ")");
				}
				catch (Exception e)
				{
					nKod = 500;
					cOdp = Koperta("<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soapenv:Fault>");
				}
				byte[] aOdp = Encoding.UTF8.GetBytes(cOdp);
				Wyslij(oSsl, Encoding.ASCII.GetBytes("HTTP/1.1 " + nKod + (nKod == 200 ? " OK" : " Internal Server Error") + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + aOdp.Length + "\r\nConnection: close\r\n\r\n"));
				Wyslij(oSsl, aOdp);
			}
		}

		static string Linia(Stream oStrumien)
		{
			StringBuilder oSb = new StringBuilder();
			for (int b = oStrumien.ReadByte(); b != '\n' && b >= 0; b = oStrumien.ReadByte())
				if (b != '\r') oSb.Append((char)b);
			return oSb.ToString();
		}

		static void Wyslij(Stream oStrumien, byte[] aDane)
		{
			oStrumien.Write(aDane, 0, aDane.Length);
			oStrumien.Flush();
		}

		static string Koperta(string cTresc)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" + cTresc + "</soapenv:Body></soapenv:Envelope>";
		}

		static string Pole(XmlElement oEl, string cNazwa)
		{
			return oEl.GetElementsByTagName(cNazwa, cPain)[0].InnerText;
		}

		/// <summary>DomesticTransfer: a valid, signed order; each of its transfers is booked and answered with an id and status.</summary>
		static string Przyjmij(XmlDocument oDok, string cKlient)
		{
			XmlNamespaceManager oNs = new XmlNamespaceManager(oDok.NameTable);
			oNs.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			oNs.AddNamespace("p", cPain);
			XmlElement oZlecenie = (XmlElement)oDok.SelectSingleNode("/soapenv:Envelope/soapenv:Body/p:Document", oNs);
			if (oZlecenie == null)
				throw new Exception("Brak polecenia przelewu w kopercie SOAP (soapenv:Envelope/soapenv:Body/Document " + cPain + ")");
			XmlDocument oPolecenie = new XmlDocument { PreserveWhitespace = true };
			oPolecenie.AppendChild(oPolecenie.ImportNode(oZlecenie, true));
			oPolecenie.Schemas = oSchemat;
			oPolecenie.Validate((s, e) => { throw new Exception("Polecenie niezgodne ze schematem: " + e.Message); });
			XmlNodeList aPodpisy = oPolecenie.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (aPodpisy.Count == 0)
				throw new Exception("Polecenie nie jest podpisane");
			SignedXml oPodpis = new SignedXml(oPolecenie);
			oPodpis.LoadXml((XmlElement)aPodpisy[0]);
			if (!oPodpis.CheckSignature())
				throw new Exception("Weryfikacja podpisu polecenia negatywna");
			StringBuilder oOdp = new StringBuilder();
			foreach (XmlElement oTx in oPolecenie.GetElementsByTagName("CdtTrfTxInf", cPain))
			{
				Przelew oP = new Przelew
				{
					cId = "PKO" + DateTime.Now.ToString("yyyyMMdd") + (aPrzelewy.Count + 1).ToString("00000"),
					cRachunek = Pole(oPolecenie.DocumentElement, "DbtrAcct"),
					dData = DateTime.ParseExact(Pole(oPolecenie.DocumentElement, "ReqdExctnDt"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
					cOdbiorca = Pole(oTx, "Cdtr"),
					cRachunekOdbiorcy = Pole(oTx, "CdtrAcct"),
					cTytul = Pole(oTx, "Ustrd"),
					cKwota = Pole(oTx, "InstdAmt"),
					cWaluta = ((XmlElement)oTx.GetElementsByTagName("InstdAmt", cPain)[0]).GetAttribute("Ccy"),
					cKlient = cKlient
				};
				aPrzelewy.Add(oP);
				// Each transfer is answered ACCP at once, with no check of balance or accounts,
				// where a bank can reject or hold a transfer.
				oOdp.Append("<TrfSts><EndToEndId>" + System.Security.SecurityElement.Escape(Pole(oTx, "EndToEndId")) + "</EndToEndId><BankId>" + oP.cId + "</BankId><Sts>ACCP</Sts><Amt Ccy=\"" + oP.cWaluta + "\">" + oP.cKwota + "</Amt></TrfSts>");
			}
			return Koperta("<DomesticTransferResponse xmlns=\"urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01\"><MsgId>" + System.Security.SecurityElement.Escape(Pole(oPolecenie.DocumentElement, "MsgId")) + "</MsgId>" + oOdp + "</DomesticTransferResponse>");
		}

		/// <summary>GetStatement: the transfers of the account (IBAN) in the year (and month) asked for, as XML or PDF.</summary>
		static string Wyciag(XmlDocument oDok)
		{
			Func<string, string> fPole = c => oDok.GetElementsByTagName(c, "*").Count > 0 ? oDok.GetElementsByTagName(c, "*")[0].InnerText.Trim() : "";
			string cRachunek = fPole("IBAN"), cMiesiac = fPole("Month");
			int nRok = int.Parse(fPole("Year"));
			// The statement holds only transfers booked here, each as a debit, without the
			// balances or incoming credits a bank statement carries.
			List<Przelew> aWyciag = aPrzelewy.FindAll(p => p.cRachunek == cRachunek && p.dData.Year == nRok && (cMiesiac == "" || p.dData.Month == int.Parse(cMiesiac)));
			string cNazwa = "Wyciag_" + cRachunek + "_" + nRok + (cMiesiac == "" ? "" : "_" + cMiesiac);
			byte[] aPlik;
			if (fPole("StmtFrmt") == "PDF")
			{
				List<string> aLinie = new List<string> { "Wyciag z rachunku " + cRachunek + " za " + nRok + (cMiesiac == "" ? "" : "/" + cMiesiac) };
				aWyciag.ForEach(p => aLinie.Add(p.dData.ToString("yyyy-MM-dd") + " " + p.cId + " -" + p.cKwota + " " + p.cWaluta + " " + p.cRachunekOdbiorcy));
				aPlik = Pdf(aLinie);
				cNazwa += ".pdf";
			}
			else
			{
				StringBuilder oSb = new StringBuilder("<Wyciag Rachunek=\"" + cRachunek + "\" Rok=\"" + nRok + "\" Miesiac=\"" + cMiesiac + "\">");
				foreach (Przelew p in aWyciag)
					oSb.Append("<Operacja Id=\"" + p.cId + "\" Data=\"" + p.dData.ToString("yyyy-MM-dd") + "\" Kwota=\"-" + p.cKwota + "\" Waluta=\"" + p.cWaluta + "\" RachunekOdbiorcy=\"" + p.cRachunekOdbiorcy +
						"\" Odbiorca=\"" + System.Security.SecurityElement.Escape(p.cOdbiorca) + "\" Tytul=\"" + System.Security.SecurityElement.Escape(p.cTytul) + "\"/>");
				aPlik = Encoding.UTF8.GetBytes(oSb + "</Wyciag>");
				cNazwa += ".xml";
			}
			return Koperta("<ns25:GetStatementResponse xmlns:ns25=\"urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01\"><ns17:Document xmlns:ns17=\"urn:ca:std:ccs:tech:xsd:rpts.005.001.02\"><ns17:RptDtls><ns17:RptNm>" + cNazwa +
				"</ns17:RptNm><ns17:RptFile>" + Convert.ToBase64String(aPlik) + "</ns17:RptFile></ns17:RptDtls></ns17:Document></ns25:GetStatementResponse>");
		}

		/// <summary>A one-page PDF with the lines in Helvetica.</summary>
		static byte[] Pdf(List<string> aLinie)
		{
			StringBuilder oTekst = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
			foreach (string c in aLinie)
				oTekst.Append(" (" + c.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
			oTekst.Append(" ET");
			string[] aObiekty = {
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
				"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
				"<< /Length " + oTekst.Length + " >>\nstream\n" + oTekst + "\nendstream" };
			StringBuilder oPdf = new StringBuilder("%PDF-1.4\n");
			List<int> aPozycje = new List<int>();
			for (int i = 0; i < aObiekty.Length; i++)
			{
				aPozycje.Add(oPdf.Length);
				oPdf.Append((i + 1) + " 0 obj\n" + aObiekty[i] + "\nendobj\n");
			}
			int nXref = oPdf.Length;
			oPdf.Append("xref\n0 " + (aObiekty.Length + 1) + "\n0000000000 65535 f \n");
			aPozycje.ForEach(n => oPdf.Append(n.ToString("0000000000") + " 00000 n \n"));
			oPdf.Append("trailer\n<< /Size " + (aObiekty.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + nXref + "\n%%EOF\n");
			return Encoding.ASCII.GetBytes(oPdf.ToString());
		}
	}
}
