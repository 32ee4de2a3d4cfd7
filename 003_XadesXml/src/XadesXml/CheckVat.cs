/*
 * Checks NIP numbers against the SprawdzNIP SOAP service and writes each answer as a row in the
 * NipCheck SQL table. Both entry points first read a request XML file into VatXml, which supplies
 * the connection string, operator name, view mode, result path and list of numbers, and may delete
 * that file right after reading it. GetVat sends only the first number and can also write a small
 * result XML, while oCheckVatWorker runs as a background worker over every number and reports
 * progress through Soap. Both build the client with GetKlient and insert rows through Execute,
 * which logs SQL errors via SaveLog instead of letting them stop the run.
 */
using Security.Cryptography.Xml;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Collections.Generic;
using XadesXml.SprawdzVat;
using System.Threading;
using System.Xml;

namespace XadesXml
{
    public static class CheckVat
    {
        //Weryfikacja NIP
        //https://sprawdz-status-vat.mf.gov.pl/

        static bool lSave = false;

        /// <summary>
        /// Does nothing when cFile is missing or lists no numbers. Only aNip[0] is sent, even if
        /// the file holds more. Its result code goes into NipCheck and, when Wynik names a path,
        /// into a result XML file at that path.
        /// </summary>
        public static void GetVat(string cFile)
        {
            if (File.Exists(cFile))
            {

                VatXml oVatXml = new VatXml();
                oVatXml.Load(cFile);

                // The request file is removed straight after loading and before the service is
                // called, so it is gone even if the call later fails.
                if (oVatXml.Delete)
                {
                    File.Delete(cFile);
                }

                if (oVatXml.aNip.Count > 0)
                {
                    //Klient SOAP
                    WeryfikacjaVAT wsProvider = GetKlient();

                    // An exception from the service call or from writing the result file ends in
                    // the catch below and is only logged; SQL failures do not reach it because
                    // Execute catches them itself.
                    try
                    {
                        SprawdzNIPZapytanie reqInfo = new SprawdzNIPZapytanie(oVatXml.aNip[0]);

                        SprawdzNIPOdpowiedz rspBalance = wsProvider.SprawdzNIP(reqInfo);

                        //Odpowiedź
                        //przechowywana w bazie sql (tabela NipCheck) + ewentualnie Xml

                        //Zapis SQL 
                        using (SqlConnection Sql = new SqlConnection(oVatXml.SqlConnect))
                        {
                            Sql.Open();
                            // Data and rData both take the database server's clock through
                            // GETDATE(), while Czas is the short time string from this machine's
                            // clock.
                            string cSql = @"INSERT INTO NipCheck (Nip,[Status],Oper,Data,rData,Czas) " +
                                "VALUES (@Nip,@Status,@Oper,GETDATE(),GETDATE(),@Czas)";
                            Execute(Sql, cSql,
                                new SqlParameter("@Nip", oVatXml.aNip[0]),
                                new SqlParameter("@Status", rspBalance.WynikOperacji.Kod.ToString()),
                                new SqlParameter("@Oper", oVatXml.User),
                                new SqlParameter("@Czas", DateTime.Now.ToShortTimeString()));
                            Sql.Close();
                        }

                        //Zapis do pliku
                        SaveLog("Ret : " + oVatXml.Wynik);
                        if (!string.IsNullOrEmpty(oVatXml.Wynik))
                        {
                            XmlDocument oDoc = new XmlDocument();
                            // DocumentElement is still null here, and InsertBefore with a null
                            // reference node appends, so the declaration becomes the first child
                            // and the Wynik root added next follows it.
                            XmlDeclaration dec = oDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                            XmlElement root = oDoc.DocumentElement;
                            oDoc.InsertBefore(dec, root);

                            // Builds the shape <Wynik><Nip/><Kod/><Opis/></Wynik>, where Kod is
                            // the service result code and Opis its message text.
                            XmlElement wynik = oDoc.CreateElement(string.Empty, "Wynik", string.Empty);
                            oDoc.AppendChild(wynik);

                            XmlElement Nip = oDoc.CreateElement(string.Empty, "Nip", string.Empty);
                            XmlText nip = oDoc.CreateTextNode(oVatXml.aNip[0]);
                            Nip.AppendChild(nip);
                            wynik.AppendChild(Nip);

                            XmlElement Kod = oDoc.CreateElement(string.Empty, "Kod", string.Empty);
                            XmlText kod = oDoc.CreateTextNode(rspBalance.WynikOperacji.Kod.ToString());
                            Kod.AppendChild(kod);
                            wynik.AppendChild(Kod);

                            XmlElement Opis = oDoc.CreateElement(string.Empty, "Opis", string.Empty);
                            XmlText opis = oDoc.CreateTextNode(rspBalance.WynikOperacji.Komunikat);
                            Opis.AppendChild(opis);
                            wynik.AppendChild(Opis);

                            // Wynik is used as a full file path; Save overwrites any existing file
                            // there.
                            oDoc.Save(oVatXml.Wynik);
                        }
                    }
                    catch (Exception ex)
                    {
                        SaveLog("Błąd : " + ex.Message);
                    }
                }
            }
        }

        static WeryfikacjaVAT GetKlient()
        {
            // Adres usługi można wskazać zmienną środowiska SPRAWDZ_VAT (np. zastępnik na tej maszynie).
            string cAdres = Environment.GetEnvironmentVariable("SPRAWDZ_VAT") ?? "https://sprawdz-status-vat.mf.gov.pl";
            BasicHttpBinding httpBinding = new BasicHttpBinding(cAdres.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            httpBinding.Name = "BasicHttpBinding_WeryfikacjaVAT";

            EndpointAddress epAdres = new EndpointAddress(cAdres);

            return new WeryfikacjaVATClient(httpBinding, epAdres);
        }

        /// <summary>
        /// BackgroundWorker DoWork handler: the sender must be a BackGround or the cast throws. It
        /// takes its request file from Soap.cAdresHtml rather than from the event arguments, and it
        /// checks every listed number.
        /// </summary>
        public static void oCheckVatWorker(object sender, DoWorkEventArgs e)
        {
            BackGround sndr = (BackGround)sender;

            //Czyścimy
            Soap.ClearCert();

            if (File.Exists(Soap.cAdresHtml))
            {
                VatXml oVatXml = new VatXml();
                oVatXml.Load(Soap.cAdresHtml);

                if (oVatXml.Delete)
                {
                    File.Delete(Soap.cAdresHtml);
                }

                bool lMsg = false;
                // Counts only numbers of valid length, while the total shown is aNip.Count; with
                // three numbers of which the second is malformed, the last progress line reads
                // (2/3).
                int nLp = 0;

                if (oVatXml.aNip.Count > 0)
                {
                    // View is compared without regard to letter case; any value other than ALL
                    // turns on the progress line and hides C and Z results further down.
                    if (oVatXml.View.ToUpper() != "ALL")
                    {
                        Soap.AddTxt("Kontrola NIP");
                        lMsg = true;
                    }

                    //Klient SOAP
                    WeryfikacjaVAT wsProvider = GetKlient();

                    // One request object is reused for all numbers; only its NIP changes on each
                    // pass.
                    SprawdzNIPZapytanie reqInfo = new SprawdzNIPZapytanie();
                    SprawdzNIPOdpowiedz rspBalance;

                    //Połączenie z bazą
                    SqlConnection Sql = new SqlConnection(oVatXml.SqlConnect);
                    // The connection is opened once for the whole loop and disposed in finally, so
                    // an exception from the service aborts the remaining numbers but the
                    // connection is still released.
                    try
                    {
                        Sql.Open();

                        string cSql = "";
                        foreach (string cItem in oVatXml.aNip)
                        {
                            // Only 10-character entries are sent to the service; anything else,
                            // including an empty Nip element, is stored with status R and never
                            // queried.
                            if (cItem.Length == 10)
                            {
                                if (lMsg) Soap.SetTxt("Kontrola NIP : (" + (nLp = nLp + 1) + "/" + oVatXml.aNip.Count + ") " + cItem);
                                reqInfo.NIP = cItem;
                                rspBalance = wsProvider.SprawdzNIP(reqInfo);

                                // Spaces consecutive service calls at least 100 ms apart.
                                Thread.Sleep(100);

                                // With View other than ALL, C and Z results are stored in SQL but
                                // not shown; with View ALL every result is shown.
                                if (oVatXml.View.ToUpper() != "ALL" && (rspBalance.WynikOperacji.Kod.ToString() == "C" || rspBalance.WynikOperacji.Kod.ToString() == "Z"))
                                {
                                    //nic
                                }
                                else
                                {
                                    Soap.AddTxt("Kontrola NIP : " + cItem + " -> " + rspBalance.WynikOperacji.Kod.ToString() + " - " + rspBalance.WynikOperacji.Komunikat);
                                }

                                cSql = @"INSERT INTO NipCheck (Nip,[Status],Oper,Data,rData,Czas) " +
                            "VALUES (@Nip,@Status,@Oper,GETDATE(),GETDATE(),@Czas)";
                                Execute(Sql, cSql,
                                    new SqlParameter("@Nip", cItem),
                                    new SqlParameter("@Status", rspBalance.WynikOperacji.Kod.ToString()),
                                    new SqlParameter("@Oper", oVatXml.User),
                                    new SqlParameter("@Czas", DateTime.Now.ToShortTimeString()));
                            }
                            else
                            {
                                Soap.AddTxt("Kontrola NIP : " + cItem + " -> nieprawiłowy format numeru");

                                cSql = @"INSERT INTO NipCheck (Nip,[Status],Oper,Data,rData,Czas) " +
                           "VALUES (@Nip,@Status,@Oper,GETDATE(),GETDATE(),@Czas)";
                                Execute(Sql, cSql,
                                    new SqlParameter("@Nip", cItem),
                                    new SqlParameter("@Status", "R"),
                                    new SqlParameter("@Oper", oVatXml.User),
                                    new SqlParameter("@Czas", DateTime.Now.ToShortTimeString()));
                            }
                        }
                        Sql.Close();
                    }
                    finally
                    {
                        Sql?.Dispose();
                    }
                    Soap.AddTxt("Kontrola NIP zakończona....");
                    sndr.WorkerError = true;
                }
                else
                {
                    Soap.AddTxt("Brak jakichkolwiek numerów NIP do sprawdzenia.....");
                    sndr.WorkerError = true;
                }
            }
            else
            {
                // A missing request file is reported through OknoProc.AddError, while the other
                // outcomes go to Soap.AddTxt.
                OknoProc.AddError("Brak pliku do weryfikacji : " + Soap.cAdresHtml);
                sndr.WorkerError = true;
            }
        }

        /// <summary>
        /// Runs one non-query on a connection the caller has already opened. Any error, such as a
        /// closed connection or a failed constraint, is logged through SaveLog and swallowed, so
        /// callers carry on with the next row. A null aParam leaves the command without parameters.
        /// </summary>
        static void Execute(SqlConnection oCon, string cSqlCmd, params SqlParameter[] aParam)
        {
            try
            {
                using (SqlCommand oCmd = new SqlCommand(cSqlCmd, oCon))
                {
                    if (aParam != null)
                    {
                        oCmd.Parameters.AddRange(aParam);
                    }
                    oCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                SaveLog("Błąd SQL : " + ex.Message);
            }
        }


        //Dziennik
        public static void SaveLog(string cText)
        {
            SaveLogSys(cText, lSave, null);
        }

        public static void SaveLog(string cText, string cPlik)
        {
            SaveLogSys(cText, lSave, cPlik);
        }
        static string Dir = "";
        /// <summary>
        /// Appends one timestamped line to Dir joined with cPlik, or with CheckVat.log when cPlik
        /// is null. The join is plain concatenation, so Dir needs its own trailing separator. It
        /// writes only when lSave is true and Dir is not empty, and any I/O error is dropped
        /// silently. The lSave parameter hides the static field of the same name, and the callers
        /// pass that field in.
        /// </summary>
        public static void SaveLogSys(string cText, bool lSave, string cPlik)
        {
            if (lSave && Dir != "")
            {
                try
                {
                    // FileMode.Append creates the file when it is absent and otherwise writes at
                    // its end.
                    StreamWriter LogFile = new StreamWriter(new FileStream(Dir + (cPlik == null ? "CheckVat.log" : cPlik), FileMode.Append));
                    LogFile.WriteLine(DateTime.Now.ToString() + " : " + cText);
                    LogFile.Close();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Holds the settings and number list read from a CheckVat request file; each field keeps its
    /// empty or false default when its element is absent.
    /// </summary>
    class VatXml
    {
        public string SqlConnect = "";
        public string User = "";
        public string View = "";
        public string Wynik = "";

        public bool Delete = false;
        public bool Wait = false;

        public List<string> aNip;

        //VatXml
        public void Load(string cFile)
        {
            aNip = new List<string>();

            XmlDocument oDoc = new XmlDocument();
            oDoc.Load(cFile);
            foreach (XmlNode oNode in oDoc.SelectNodes("/CheckVat/Header"))
            {
                foreach (XmlNode oShild in oNode.ChildNodes)
                {
                    if (oShild.Name == "SqlConnect")
                    {
                        SqlConnect = oShild.InnerText;
                    }
                    else if (oShild.Name == "User")
                    {
                        User = oShild.InnerText;
                    }
                    else if (oShild.Name == "View")
                    {
                        View = oShild.InnerText;
                    }
                    else if (oShild.Name == "Wynik")
                    {
                        Wynik = oShild.InnerText;
                    }
                    else if (oShild.Name == "Delete")
                    {
                        Delete = oShild.InnerText.ToUpper() == "TAK" ? true : false;
                    }
                    else if (oShild.Name == "Wait")
                    {
                        Wait = oShild.InnerText.ToUpper() == "TAK" ? true : false;
                    }
                }
            }
            // The double-escaped form must be undone first: a&amp;amp;b becomes a&b, whereas
            // replacing &amp; first would leave &amp; behind.
            if (SqlConnect.Contains(@"&amp;amp;"))
            {
                SqlConnect = SqlConnect.Replace(@"&amp;amp;", "&");
            }
            if (SqlConnect.Contains(@"&amp;"))
            {
                SqlConnect = SqlConnect.Replace(@"&amp;", "&");
            }

            foreach (XmlNode oNode in oDoc.SelectNodes("/CheckVat/Data"))
            {
                foreach (XmlNode oShild in oNode.ChildNodes)
                {
                    if (oShild.Name == "Nip")
                    {
                        aNip.Add(oShild.InnerText);
                    }
                }
            }
            return;
        }
    }
}
