/*
 * Holds the window's controls as shared static fields and writes log and status text to them from
 * any thread, and acts as a hand-built SOAP client for the tax declaration gateway at cAdres.
 * Wywolaj builds an envelope from name and value pairs, posts it and returns the reply, including
 * fault replies; Wartosc pulls single values out of it. SendSoapTxt sends a signed document and
 * returns its reference number, GetSoapUpo polls that number for status and the receipt, and
 * Zapisz writes results to a small XML return file. cAdres must be set before any call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace XadesXml
{
    /// <summary>
    /// Odpowiedź bramki e-Deklaracji: kod statusu, jego opis i numer referencyjny dokumentu.
    /// </summary>
    public class SoapResp
    {
        public string Kod = "";
        public string Opis = "";
        public string RefId = "";
    }

    /// <summary>
    /// Kontrolki okna (lista certyfikatów, przycisk, opis, dziennik) i klient bramki e-Deklaracji
    /// (sendDocument, requestUPO) pod adresem cAdres.
    /// </summary>
    public static class Soap
    {
        /// <summary>
        /// Set by the window; Dodaj skips null lists, so log calls are harmless before the window
        /// exists.
        /// </summary>
        public static ListBox oCert;
        public static ListBox oList;
        public static Button oSign;
        public static Label oInfo1;
        public static string cAdres = "";
        public static string cAdresHtml = "";
        public static bool SaveInitRetXml = false;
        public static bool SaveSignedXml = false;
        public static bool SendTestSigned = false;
        public static bool FixedEncryptionKey = false;

        /// <summary>
        /// Namespace of the gateway's request elements, also used first when looking up reply
        /// values.
        /// </summary>
        private const string cNsBramki = "https://bramka.e-deklaracje.mf.gov.pl/xsd";

        /// <summary>
        /// Calls from a worker thread are re-posted to the list's UI thread through Invoke; after
        /// adding, the list scrolls so the newest line is visible.
        /// </summary>
        private static void Dodaj(ListBox oLista, object oTekst)
        {
            if (oLista == null) return;
            if (oLista.InvokeRequired)
            {
                oLista.Invoke((Action)(() => Dodaj(oLista, oTekst)));
                return;
            }
            oLista.Items.Add(oTekst);
            oLista.TopIndex = oLista.Items.Count - 1;
            oLista.Update();
        }

        /// <summary>
        /// Every message goes to the log file first, so it is kept even when no window list is set.
        /// </summary>
        public static void AddTxt(string cText)
        {
            Util.SaveLog(cText);
            Dodaj(oList, cText);
        }

        public static void AddError(string cText)
        {
            Util.SaveLog("Błąd : " + cText);
            Dodaj(oList, "!!! " + cText);
        }

        public static void ClearCert()
        {
            if (oCert.InvokeRequired)
                oCert.Invoke((Action)ClearCert);
            else
                oCert.Items.Clear();
        }

        public static void AddTabTxt(string cText)
        {
            Dodaj(oCert, cText);
        }

        public static void SetTxt(string cText)
        {
            if (oInfo1 == null) return;
            if (oInfo1.InvokeRequired)
                oInfo1.Invoke((Action)(() => SetTxt(cText)));
            else
                oInfo1.Text = cText;
        }

        public static void IgnoreBadCertificates()
        {
            Pekao.PkoSend.IgnoreBadCertificates();
        }

        /// <summary>
        /// Wywołanie SOAP bramki: operacja z parametrami, odpowiedź jako dokument.
        /// </summary>
        private static XmlDocument Wywolaj(string cOperacja, params string[] aPar)
        {
            // Parameters are read as name, value pairs and an odd trailing name is ignored; e.g.
            // ("refId", "123", "language", "pl") gives
            // <ns:refId>123</ns:refId><ns:language>pl</ns:language>. Only values are escaped, so
            // names must already be valid element names.
            StringBuilder oBody = new StringBuilder();
            for (int i = 0; i + 1 < aPar.Length; i += 2)
                oBody.Append("<ns:" + aPar[i] + ">" + System.Security.SecurityElement.Escape(aPar[i + 1]) + "</ns:" + aPar[i] + ">");
            string cEnvelope = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns=\"" + cNsBramki + "\">" +
                "<soapenv:Header/><soapenv:Body><ns:" + cOperacja + ">" + oBody + "</ns:" + cOperacja + "></soapenv:Body></soapenv:Envelope>";
            HttpWebRequest oReq = (HttpWebRequest)WebRequest.Create(cAdres);
            oReq.Method = "POST";
            oReq.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction header is the operation name with an "urn:" prefix.
            oReq.Headers.Add("SOAPAction", "urn:" + cOperacja);
            byte[] aDane = Encoding.UTF8.GetBytes(cEnvelope);
            using (Stream s = oReq.GetRequestStream())
                s.Write(aDane, 0, aDane.Length);
            XmlDocument oOdp = new XmlDocument();
            try
            {
                using (WebResponse oResp = oReq.GetResponse())
                    oOdp.Load(oResp.GetResponseStream());
            }
            catch (WebException e)
            {
                // An HTTP error that still has a response body, such as a SOAP fault, is loaded
                // and returned like a normal reply; only failures without any response are
                // rethrown.
                if (e.Response == null) throw;
                oOdp.Load(e.Response.GetResponseStream());
            }
            return oOdp;
        }

        private static string Wartosc(XmlDocument oDoc, string cNazwa)
        {
            // Looks first in the gateway namespace, then by plain qualified name, which catches
            // unprefixed fault elements; returns the first match's text, or an empty string when
            // nothing matches.
            XmlNodeList aWezly = oDoc.GetElementsByTagName(cNazwa, cNsBramki);
            if (aWezly.Count == 0) aWezly = oDoc.GetElementsByTagName(cNazwa);
            return aWezly.Count > 0 ? aWezly[0].InnerText : "";
        }

        /// <summary>
        /// sendDocument: podpisany dokument (Base64); zwraca numer referencyjny i status.
        /// </summary>
        public static SoapResp SendSoapTxt(string cSigned)
        {
            // The signed text is sent as UTF-8 bytes in Base64, with a fixed language and
            // signature type.
            XmlDocument oOdp = Wywolaj("sendDocument", "document", Convert.ToBase64String(Encoding.UTF8.GetBytes(cSigned)),
                "language", "pl", "signatureType", "PIT");
            SoapResp oResp = new SoapResp { RefId = Wartosc(oOdp, "refId"), Kod = Wartosc(oOdp, "status"), Opis = Wartosc(oOdp, "statusOpis") };
            // A reply without a status is treated as a fault: the code becomes "100" and the
            // description is taken from faultstring.
            if (oResp.Kod == "")
            {
                oResp.Kod = "100";
                oResp.Opis = Wartosc(oOdp, "faultstring");
            }
            AddTxt("Wysłano dokument : /" + oResp.Kod + "/ " + oResp.Opis + (oResp.RefId != "" ? ", numer referencyjny : " + oResp.RefId : ""));
            return oResp;
        }

        /// <summary>
        /// Wysyłka podpisanego dokumentu; numer referencyjny, status i opis trafiają do cRetFile.
        /// </summary>
        public static void SendSoapTxt(string cSigned, string cRetFile)
        {
            SoapResp oResp = SendSoapTxt(cSigned);
            Zapisz(cRetFile, "RefId", oResp.RefId, "KodOdp", oResp.Kod, "Opis", oResp.Opis);
        }

        public static void SendSoapFile(string cFile, string cRetFile)
        {
            SendSoapTxt(File.ReadAllText(cFile), cRetFile);
        }

        /// <summary>
        /// requestUPO: status dokumentu o numerze cRefId i jego UPO, gdy jest gotowe.
        /// </summary>
        public static SoapResp GetSoapUpo(string cRefId)
        {
            XmlDocument oOdp = Wywolaj("requestUPO", "refId", cRefId, "language", "pl");
            SoapResp oResp = new SoapResp { RefId = cRefId, Kod = Wartosc(oOdp, "status"), Opis = Wartosc(oOdp, "statusOpis") };
            string cUpo = Wartosc(oOdp, "upo");
            // When the reply carries a receipt, it replaces the status description in Opis, so
            // callers find the receipt there.
            if (cUpo != "") oResp.Opis = cUpo;
            return oResp;
        }

        /// <summary>
        /// Pyta o UPO, dopóki dokument jest przetwarzany (kody 102 i 301-303), i zapisuje status z UPO do cRetFile.
        /// </summary>
        public static void GetSoapUpo(string cRefId, string cRetFile, bool lToken)
        {
            SoapResp oResp = GetSoapUpo(cRefId);
            // Repeats only while the code means "still processing", at most 30 more requests one
            // second apart, so about 30 seconds of waiting; whatever code the last reply carries
            // is then written out.
            for (int i = 0; i < 30 && (oResp.Kod == "102" || oResp.Kod == "301" || oResp.Kod == "302" || oResp.Kod == "303"); i++)
            {
                AddTxt("Dokument w trakcie przetwarzania : /" + oResp.Kod + "/ " + oResp.Opis);
                System.Threading.Thread.Sleep(1000);
                oResp = GetSoapUpo(cRefId);
            }
            AddTxt("Status dokumentu : /" + oResp.Kod + "/");
            Zapisz(cRetFile, "KodOdp", oResp.Kod, "Upo", oResp.Opis);
        }

        private static void Zapisz(string cRetFile, params string[] aPola)
        {
            // An empty return-file name turns off writing, so the send and receipt calls can be
            // used without a file.
            if (cRetFile == "") return;
            XmlDocument oXml = new XmlDocument();
            oXml.AppendChild(oXml.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement oRoot = oXml.CreateElement("dane");
            // Pairs become child elements of dane in order; e.g. ("KodOdp", "200", "Upo", text)
            // gives <dane><KodOdp>200</KodOdp><Upo>text</Upo></dane>, overwriting any existing
            // file.
            for (int i = 0; i + 1 < aPola.Length; i += 2)
                oRoot.AppendChild(oXml.CreateElement(aPola[i])).InnerText = aPola[i + 1];
            oXml.AppendChild(oRoot);
            oXml.Save(cRetFile);
        }
    }
}
