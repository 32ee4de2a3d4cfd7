/*
 * Has the DoWorkEventHandler shape and signs and sends every PIT entry read from the file at
 * Soap.cAdresHtml, using the certificate picked in Soap.oCert. For each DanePit it signs the Pit
 * XML with Sign.SignXmlRef and sends it through Soap.SendSoapTxt, retrying once on code 101. Codes
 * 301–303 go straight to oPitXml.Update; other accepted sends are polled through Soap.GetSoapUpo
 * and the final answer goes to oPitXml.Save. Progress and errors are written through Soap.AddTxt
 * and OknoProc.AddTekst; sender and e are not read.
 */
using System;
using System.ComponentModel;

namespace XadesXml
{
    public static class SendPitXml
    {
        static public void oSendPitDoWork1(object sender, DoWorkEventArgs e)
        {
            //Selekcja użytego certyfikatu
            System.Security.Cryptography.X509Certificates.X509Certificate2 xCert = CertProc.GetCertificate(Soap.oCert.SelectedItem.ToString());
            OknoProc.SaveCert(xCert);
            Soap.ClearCert();
            // The subject has "%20" turned into spaces only for this log line.
            Soap.AddTxt("Ustalony certyfikat : " + xCert.Subject.Replace("%20", " "));

            //Wysyłanie e-PIT
            if (System.IO.File.Exists(Soap.cAdresHtml))
            {
                Soap.AddTxt("Przetwarzanie pliku do wysłania : " + Soap.cAdresHtml);
                PitXml oPitXml = new PitXml(Soap.cAdresHtml);
                // An empty file only logs a message; the loop below then runs zero times.
                if (oPitXml.Count == 0) OknoProc.AddTekst("Brak pitów do wysłania : ");

                // The target host comes from the file and is set before any send in the loop.
                Soap.cAdres = oPitXml.Host;
                foreach (DanePit oElem in oPitXml.oDanePit)
                {
                    OknoProc.AddTekst("Wysyłka : " + oElem.Nazwisko + " " + oElem.Imie);
                    string cXml = oElem.Pit.InnerXml;
                    string cSigned = "";
                    // When signing returns false the entry is skipped with no message.
                    if (Sign.SignXmlRef(cXml, ref cSigned, xCert, "", true))
                    {
                        // Starts as an empty response so the catch can still set a code when
                        // SendSoapTxt throws.
                        SoapResp soapResp = new SoapResp();
                        try
                        {
                            soapResp = Soap.SendSoapTxt(cSigned);
                            if (soapResp.Kod == "101")
                            {
                                OknoProc.AddTekst("Błąd serwisu ! Ponowne wysyłanie dokumentu");
                                soapResp = Soap.SendSoapTxt(cSigned);
                            }
                        }
                        catch (Exception ex)
                        {
                            OknoProc.AddTekst("Blad wysylki : " + ex.Message);
                            // Any exception from either send marks the entry as a service error,
                            // so it is reported below and neither Update nor Save runs for it.
                            soapResp.Kod = "199";
                        }

                        // Codes 100, 101 (still failing after the retry) and 199 count as failed
                        // sends; 100 is reported as a bad SOAP message, the other two as a service
                        // error.
                        if (soapResp.Kod == "100" || soapResp.Kod == "101" || soapResp.Kod == "199")
                        {
                            OknoProc.AddTekst((soapResp.Kod == "100") ? "Niepoprawny komunikat SOAP" : "Błąd serwisu !");
                        }
                        else
                        {
                            if (soapResp.Kod == "301" || soapResp.Kod == "302" || soapResp.Kod == "303")
                            {
                                oPitXml.Update(soapResp, oElem, cSigned, oElem.Id);
                            }
                            else
                            {
                                // Polls at most 11 times, one second apart, each time with the
                                // RefId of the latest response. Codes 102 and 301–303 keep
                                // polling; any other code is logged and i = 12 ends the loop. For
                                // example, answers 102, 102, 200 stop after three polls.
                                for (int i = 0; i <= 10; ++i)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    soapResp = Soap.GetSoapUpo(soapResp.RefId);
                                    if (!(soapResp.Kod == "102" || soapResp.Kod == "301" || soapResp.Kod == "302" || soapResp.Kod == "303"))
                                    {
                                        OknoProc.AddTekst("Odpowiedź : /" + soapResp.Kod + "/ " + soapResp.Opis);
                                        i = 12;
                                    }
                                }
                                oPitXml.Save(soapResp, cXml, oElem, cSigned);
                            }
                        }
                    }
                }
            }
            else
            {
                OknoProc.AddTekst("Brak pliku do wysłania : " + Soap.cAdresHtml);
            }
        }
    }
}
