/*
 * Sends a signed XML document through the eSpr client from a background worker. oSprWorker chooses
 * the steps, and as initialised it runs the send path and skips the status query. The send path
 * loads the file named by Soap.cAdresHtml, validates it against its XSD when one is configured,
 * signs it with the selected certificate and verifies the signature. It then opens a session,
 * uploads the files, finishes the session and asks for the UPO. Failures are reported through Soap
 * and OknoProc and set WorkerError on the BackGround sender, and an unexpected exception is also
 * written to ErrorLog.Txt in the working directory.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using XadesXml.eSprawozdanie;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace XadesXml
{
    public static class eSprSend
    {
        public static void oSprWorker(object sender, DoWorkEventArgs e)
        {
            // Index 0 selects sending and index 1 the status query; when index 2 is true the pair
            // is forced to send-only, so the status branch below runs only if these initial values
            // change.
            bool[] aRet = new bool[3] { false, true, true };

            if (aRet[2])
            {
                aRet[0] = true;
                aRet[1] = false;
            }

            if (aRet[0])
            {
                oSendSprWorker(sender, e);
            }
            if (aRet[1])
            {
                Thread.Sleep(2000);
                oGetSprWorker(sender, e);
            }
        }

        /// <summary>
        /// Queries the state of an earlier submission, using Soap.cAdresHtml as the service address
        /// and OknoProc.sXmlPath as the reference. The eSpr is built with an empty path and a fixed
        /// working directory of D:\TEMP\. The result only goes to the log, and WorkerError is left
        /// as it is.
        /// </summary>
        public static void oGetSprWorker(object sender, DoWorkEventArgs e)
        {
            Soap.AddTxt("Pobieranie statusu wysyłki");

            Soap.AddTxt("Url : " + Soap.cAdresHtml);
            Soap.AddTxt("RefId : " + OknoProc.sXmlPath);
            Soap.AddTxt("retFile : " + OknoProc.cRetFile);

            eSpr oSpr = new eSpr("");
            oSpr.Def.WorkingDir = "D:\\TEMP\\";
            oSpr.GetStatus(Soap.cAdresHtml, OknoProc.sXmlPath);

            if (oSpr.OkStatus())
            {
                Soap.AddTxt("Upo : " + oSpr.Response.Upo);
            }
            else
            {
                Soap.AddTxt("Error : " + oSpr.Response.Code + " - " + oSpr.Response.Message);
            }
            Thread.Sleep(5000);
        }

        /// <summary>
        /// The certificate is looked up by the display string of the entry selected in Soap.oCert
        /// and saved through OknoProc first, so a missing selection throws before the input file is
        /// checked.
        /// </summary>
        public static void oSendSprWorker(object sender, DoWorkEventArgs e)
        {
            bool lOk = true;
            BackGround sndr = (BackGround)sender;

            X509Certificate2 oCert = CertProc.GetCertificate(Soap.oCert.SelectedItem.ToString());

            OknoProc.SaveCert(oCert);

            //Czyścimy
            Soap.ClearCert();

            Soap.AddTxt("Ustalony certyfikat : " + oCert.Subject);
            Soap.AddTxt("Wydawca certyfikatu : " + oCert.IssuerName.Name);

            //Plik do wysyłki w html
            if (File.Exists(Soap.cAdresHtml))
            {
                Soap.AddTxt("Przetwarzanie pliku do wysłania : " + Soap.cAdresHtml);

                eSpr oSpr = new eSpr(Soap.cAdresHtml);

                Soap.AddTxt("Wysyłam dokument :" + oSpr.Def.TypDok);
                Soap.AddTxt("Zawartość dokumentu :" + oSpr.Def.FileXml);
                Soap.AddTxt("Adres :" + oSpr.Def.Host);

                //Ładowanie odpowiednich plików xml --> załadować plik do wysłania (sprawozdanie)
                oSpr.Load();
                // Ready false means loading failed; LoadMessage carries the reason, and the worker
                // stops here without signing.
                if (oSpr.Ready == false)
                {
                    OknoProc.AddError("Błąd ładowania pliku Xml : " + oSpr.Def.FileXml + " / " + oSpr.Document.LoadMessage);
                    sndr.WorkerError = true;
                    return;
                }

                    //Walidacja Xsd
                    if (string.IsNullOrEmpty(oSpr.Def.FileXsd))
                    {
                        Soap.AddTxt("Brak schematu walidacji : wysyłka bez sprawdzania");
                    }
                    else
                    {
                        Soap.AddTxt("Schemat walidacji : " + oSpr.Def.FileXsd);
                    if (oSpr.Document.Validated(oSpr.Def.FileXsd) == false)
                        {
                            OknoProc.AddError("Błąd walidacji pliku Xml : " + oSpr.Def.FileXml);
                            OknoProc.AddError(oSpr.Document.ValidateError);

                            // ValidateTab holds the individual validation messages; all of them
                            // are listed before the worker stops.
                            foreach (string cRow in oSpr.Document.ValidateTab)
                            {
                                OknoProc.AddError(cRow);
                            }
                            lOk = false;
                        }
                    }

                    if (!lOk)
                    {
                        sndr.WorkerError = true;
                        return;
                    }

                    // Everything from preparation to the final status query sits in one try, so an
                    // exception in signing, verification or transport lands in the catch that logs
                    // the stack trace.
                    try
                    {
                        //Przygotowanie danych wejściowych 
                        oSpr.Document.PrepareXmlDok(oSpr.Sql, oSpr.Def);

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.PreserveWhitespace = true;

                        //Do raportowania
                        oSpr.Sql.AddFile("Xml", oSpr.Def.FileXml, oSpr.Document.GetXmlSource());
                        // Stored next to the source XML saved just above; the signed form is added
                        // later as SigXml, so each stage of the document is kept.
                        oSpr.Sql.AddFile("CmdXml", oSpr.Def.FileXml, oSpr.Document.GetXmlDok());

                        XmlDocument signedDoc = null;

                        SignMethod oMode = SignMethod.AsItcXades;

                        // oMode is reassigned here, so the DssXades branch below is the one taken;
                        // the other branches become reachable only by changing this value.
                        oMode = SignMethod.DssXades;

                        if (oMode == SignMethod.XadesNetLib)
                        {
                            signedDoc = SignNet.signXadesBes(oSpr.Document.GetXmlDok(), oCert);
                        }
                        else if (oMode == SignMethod.ClipperXades)
                        {
                            signedDoc = SignBes.signXadesBes(oSpr.Document.GetXmlDok(), oCert, false, false);
                        }
                        else if (oMode == SignMethod.VatXades)
                        {
                            signedDoc = Sign.signXadesBes(oSpr.Document.GetXmlDok(), oCert, true);
                        }
                        else if (oMode == SignMethod.DssXades)
                        {
                            // Each branch gets the prepared document from GetXmlDok and the chosen
                            // certificate, and returns the signed XmlDocument that is then
                            // verified, stored and sent.
                            signedDoc = SignDss.signXadesBes(oSpr.Document.GetXmlDok(), oCert, SignEmb.XadesFormat.XadesSpr, true);
                        }
                        else
                        {
                            signedDoc = SignEmb.signXadesBes(oSpr.Document.GetXmlDok(), oCert, SignEmb.XadesFormat.XadesSpr);
                        }

                        //Do raportu
                        oSpr.Sql.AddFile("SigXml", oSpr.Def.FileXml, signedDoc.OuterXml);

                        //Weryfikacja Podpisu
                        SignStat oSign = VerifyXml.SignOk(signedDoc, "http://www.w3.org/2000/09/xmldsig#");

                        // The verification result is only reported here and used to set lSend
                        // below.
                        if (oSign == SignStat.Ok)
                        {
                            Soap.AddTxt("Podpis elektroniczny poprawny");
                        }
                        else if (oSign == SignStat.Fail)
                        {
                            Soap.AddTxt("Podpis elektroniczny błedny");
                        }
                        else if (oSign == SignStat.Error)
                        {
                            Soap.AddTxt("Błąd weryfikacji podpisu : " + VerifyXml.LastErr);
                        }

                        //Dodatkowy zapis podpisu
                        if (Soap.SaveSignedXml)
                        {
                            try
                            {
                                // A new GUID in N format (32 hex digits, no dashes) gives each
                                // saved copy its own name; WorkingDir is joined by concatenation,
                                // and a failed save is ignored without stopping the send.
                                signedDoc.Save(oSpr.Def.WorkingDir + "SignedXml_" + Guid.NewGuid().ToString("N") + ".Xml");
                            }
                            catch
                            {
                                //brak odpowiedzi
                            }
                        }

                        //Wysyłamy tylko jak jest poprawny, lub proces tego wymaga
                        bool lSend = oSign == SignStat.Ok;

                        //Na testy wysyłam bez sprawdzenia
                        lSend = true;

                        if (lSend)
                        {
                            //Wysyłamy plik - najpierw init
                            oSpr.SendInit(signedDoc);
                        }
                        else
                        {
                            Soap.AddTxt("Dokument zapisany bez wysyłania");
                        }

                        if (oSpr.SendOkStatus(signedDoc))
                        {
                            /////////////////////
                            //Dokument odebrany//
                            /////////////////////
                            Soap.AddTxt("Dokument odebrany referencja : " + oSpr.Response.ReferenceNumber);
                            // Response.Url from this step is the upload target passed to SendFile
                            // below.
                            Soap.AddTxt("URL : " + oSpr.Response.Url);
                        }

                        //Wysyłka plików sesji
                        if (oSpr.OkStatus())
                        {
                            //Wysyłka plików
                            if (oSpr.SendFile(oSpr.Response.Url))
                            {
                                Soap.AddTxt("Wszystkie pliki zostały wysłane poprawnie. Trwa finalizowanie sesji transmisji.");

                                //Sesja zakończona
                                oSpr.SendFinish();

                                // The status is queried at Def.Host with the reference number from
                                // the response; on success the UPO is shown, otherwise the code
                                // and message.
                                oSpr.GetStatus(oSpr.Def.Host, oSpr.Response.ReferenceNumber);

                                if (oSpr.OkStatus())
                                {
                                    Soap.AddTxt("Upo : " + oSpr.Response.Upo);
                                }
                                else
                                {
                                    Soap.AddTxt("Error : " + oSpr.Response.Code + " - " + oSpr.Response.Message);
                                }
                            }
                            else
                            {
                                //Błąd przesyłania pliku
                                Soap.AddError("Błąd przesyłania pliku do webservice");
                                sndr.WorkerError = true;
                            }
                        }
                        else if (oSpr.Response.IsErr == true)
                        {
                            // A session not in OK status is reported with the service code and
                            // message when IsErr is set; otherwise, if sending was attempted, a
                            // generic session error is reported.
                            Soap.AddError("Błąd wysyłki : " + oSpr.Response.Code + " : " + oSpr.Response.Message);
                            sndr.WorkerError = true;
                        }
                        else if (lSend == true)
                        {
                            //Jak nie wysyłamy podpisany to nie ma błędu
                            Soap.AddError("Błąd sesji");
                            sndr.WorkerError = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Soap.AddError("Błąd przetwarzania danych !!!");
                        Soap.AddTxt(ex.Message);
                        // The stack trace is cut into rows of at most 200 characters plus a
                        // trailing space; the message and the full trace are also written to
                        // ErrorLog.Txt, replacing any earlier copy.
                        foreach (string cRow in SplitLineToArray(ex.StackTrace, 200))
                        {
                            Soap.AddTxt(cRow);
                        }
                        File.WriteAllText(oSpr.Def.WorkingDir + "ErrorLog.Txt", ex.Message + "\n\r" + ex.StackTrace);
                        sndr.WorkerError = true;
                    }
                }
            else
            {
                //Brak pliku do wysłania
                OknoProc.AddError("Brak pliku do wysłania : " + Soap.cAdresHtml);
                sndr.WorkerError = true;
            }
        }

        /// <summary>
        /// Wraps text at spaces into rows whose text, not counting the trailing space, stays within
        /// rowLength characters, and cuts words that are longer than a row. It returns the rows as
        /// an array split on line feeds.
        /// </summary>
        private static string[] SplitLineToArray(string input, int rowLength)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder r = new StringBuilder();

            string[] aWords = input.Split(' ');
            // Reversing before building the stack makes Pop return the words in their original
            // order.
            Array.Reverse(aWords);
            Stack<string> stack = new Stack<string>(aWords);

            while (stack.Count > 0)
            {
                string w = stack.Pop();

                // A word longer than rowLength is cut: its first rowLength characters are handled
                // now and the rest is pushed back and popped next, so with rowLength 4, abcdefghij
                // becomes abcd, efgh and ij on separate rows.
                if (w.Length > rowLength)
                {
                    string first = w.Substring(0, rowLength);
                    string substring = w.Substring(rowLength);
                    w = first;
                    stack.Push(substring);
                }

                // With rowLength 10 and input aaaa bbbb cccc, aaaa gives r = "aaaa " (5), bbbb
                // fits since 5+4 ≤ 10 and brings r to 10, and cccc does not since 10+4 > 10, so
                // "aaaa bbbb " is emitted and cccc starts the next row.
                if (r.Length + w.Length > rowLength)
                {
                    output.AppendLine(r.ToString());
                    r.Clear();
                }
                r.Append(w + " ");
            }
            // The last row is appended without a newline, so it becomes the final element of the
            // split.
            output.Append(r);

            return output.ToString().Split('\n');
        }
    }
}
