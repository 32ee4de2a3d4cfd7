// Stand-in for the MF service "Sprawdź status VAT": "mono SprawdzVat.exe PORT" answers the SOAP
// operation SprawdzNIP at http://127.0.0.1:PORT/ from its data file Podatnicy.xml: a NIP with a wrong
// checksum gives I, a listed one its status (C, Z), any other N.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace SprawdzVat
{
	static class Program
	{
		const string cNs = "http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01";

		static void Main(string[] args)
		{
			XmlDocument oDane = new XmlDocument();
			oDane.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Podatnicy.xml"));
			HttpListener oSerwer = new HttpListener();
			oSerwer.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			oSerwer.Start();
			Console.WriteLine("SprawdzVat: http://127.0.0.1:" + args[0] + "/");
			while (true)
			{
				HttpListenerContext oCtx = oSerwer.GetContext();
				XmlDocument oZap = new XmlDocument();
				oZap.Load(oCtx.Request.InputStream);
				XmlNodeList aNip = oZap.GetElementsByTagName("NIP", cNs);
				string cNip = aNip.Count > 0 ? aNip[0].InnerText.Trim() : "";
				string cKod, cOpis;
				if (!NipPoprawny(cNip))
				{
					cKod = "I";
					cOpis = "Błąd zapytania - Nieprawidłowy Numer Identyfikacji Podatkowej";
				}
				else
				{
					XmlElement oPod = (XmlElement)oDane.SelectSingleNode("/Podatnicy/Podatnik[@Nip='" + cNip + "']");
					cKod = oPod == null ? "N" : oPod.GetAttribute("Status");
					cOpis = cKod == "C" ? "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny"
						: cKod == "Z" ? "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT zwolniony"
						: "Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT";
				}
				string cOdp = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><WynikOperacji xmlns=\"" + cNs + "\"><Kod>" + cKod +
					"</Kod><Komunikat>" + System.Security.SecurityElement.Escape(cOpis) + "</Komunikat></WynikOperacji></s:Body></s:Envelope>";
				byte[] aOdp = Encoding.UTF8.GetBytes(cOdp);
				oCtx.Response.ContentType = "text/xml; charset=utf-8";
				oCtx.Response.OutputStream.Write(aOdp, 0, aOdp.Length);
				oCtx.Response.Close();
			}
		}

		/// <summary>Ten digits with the weighted checksum of a NIP.</summary>
		static bool NipPoprawny(string cNip)
		{
			int[] aWagi = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
			if (cNip.Length != 10 || !long.TryParse(cNip, out long nTmp)) return false;
			int nSuma = 0;
			for (int i = 0; i < 9; i++) nSuma += (cNip[i] - '0') * aWagi[i];
			return nSuma % 11 == cNip[9] - '0';
		}
	}
}
