/*
 * Runs the background jobs for handling a JPK XML document: checking it against schemas, signing
 * and sending it, reading a session's status and fetching the UPO. Each public worker has the
 * DoWork signature of a BackgroundWorker. Most of them cast the sender to BackGround and set
 * WorkerError to report failure, and they send progress text through Soap and OknoProc. The send
 * path picks a certificate, loads and validates the document, stores its source, prepared and
 * signed forms through Jpk.Sql, signs it, starts the session, uploads each blob part, then
 * finishes the session and reads its status. Two static fields carry state between calls: Error
 * collects validation messages, and UserUsb must be set before oSendJpkWorker runs.
 */
using Microsoft.Xades;
using Chilkat;
using StringBuilder = System.Text.StringBuilder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;


namespace XadesXml
{
    public static class SendJpk
    {
        /// <summary>
        /// Collects the validation messages for one run of oValidatekWorker. The run clears it at
        /// the start, ValidationCallBack appends to it, and the run writes it to a file at the end.
        /// It is static, so runs that overlap would share and mix its text.
        /// </summary>
        private static string Error;
        /// <summary>
        /// Chooses where oSendJpkWorker gets its certificate: true means the smart card through
        /// Chilkat, false means the certificate store. oJpkWorker sets it to false and
        /// oJpkWorkerUsb sets it to true before they send. A direct call to oSendJpkWorker uses
        /// whatever value was set last.
        /// </summary>
        private static bool UserUsb;
        /// <summary>
        /// Validates one fixed XML file against the schemas it points to and writes every warning
        /// and error to a text file. The sender and event arguments are not used.
        /// </summary>
        public static void oValidatekWorker(object sender, DoWorkEventArgs e)
        {
            Soap.ClearCert();
            Soap.AddTxt("Sprawdzam poprawność pliku Xml");
            string FileName = @"D:\TEMP\Jpk_Vat_2016-06-15.Xml";
            Error = "";
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.ValidationType = System.Xml.ValidationType.Schema;
            // The schema can come from inside the document or from its schemaLocation hints.
            // Warnings are reported too, so a missing schema produces a message instead of passing
            // silently.
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);
            System.Xml.XmlReader reader = System.Xml.XmlReader.Create(FileName, settings);
            while (reader.Read()) ;
            Soap.AddTxt("Koniec sprawdzania pliku Xml");
            // The file is overwritten on each run. If no event was raised, Error is still empty,
            // so the file is written empty.
            System.IO.File.WriteAllText(@"D:\TEMP\Validate.Txt", Error);
        }
        static void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            // Every warning is labelled as a missing schema, whatever its actual text, with
            // args.Message added after the label. Every other severity is labelled as a validation
            // error. Each message goes to the console, to the Soap log and to Error.
            if (args.Severity == System.Xml.Schema.XmlSeverityType.Warning)
            {
                Console.WriteLine("\tWarning: Matching schema not found.  No validation occurred." + args.Message);
                Soap.AddTxt("Warning: Matching schema not found.  No validation occurred." + args.Message);
                Error += "Warning: Matching schema not found.  No validation occurred." + args.Message + "\n\r"; 
            }
            else
            {
                Console.WriteLine("\tValidation error: " + args.Message);
                Soap.AddTxt("Validation error: " + args.Message);
                Error += "Validation error: " + args.Message + "\n\r";
            }
        }
        public static void oJpkWorker(object sender, DoWorkEventArgs e)
        {
            // The flags are indexed 0 = send, 1 = status, 2 = all. Traced with these values: index
            // 2 is true, so index 0 becomes true and index 1 becomes false. Only oSendJpkWorker
            // runs, and the status branch is skipped.
            bool[] bTask = new bool[] { false, true, true };  // 0-send, 1-status , 2-all
            if (bTask[2]) { bTask[0] = true; bTask[1] = false; }
            // Setting false before the send makes oSendJpkWorker take the certificate chosen in
            // Soap.oCert.
            UserUsb = false;
            if (bTask[0]) oSendJpkWorker(sender, e);
            if (bTask[1])
            {
                // When the status branch is enabled, it waits two seconds after the send before
                // asking for the status.
                System.Threading.Thread.Sleep(2000);
                oGetJpkWorker(sender, e);
            }

        }
        public static void oJpkWorkerUsb(object sender, DoWorkEventArgs e)
        {
            bool[] bTask = new bool[] { false, true, true };  // 0-send, 1-status , 2-all
            if (bTask[2]) { bTask[0] = true; bTask[1] = false; }
            // Same flow as oJpkWorker, except that true makes the send read the certificate from
            // the smart card.
            UserUsb = true;
            if (bTask[0]) oSendJpkWorker(sender, e);
            if (bTask[1])
            {
                System.Threading.Thread.Sleep(2000);
                oGetJpkWorker(sender, e);
            }

        }
        /// <summary>
        /// Reports the status of the last session that Jpk.Sql.GetLastSes returns, not of a send
        /// made in this call. Load runs before the session is looked up. Every exception is caught
        /// and logged; the sender is never cast and WorkerError is never set.
        /// </summary>
        public static void oGetJpkWorker(object sender, DoWorkEventArgs e)
        {
            string sSessin = "";
            Soap.AddTxt("Pobieranie statusu wysyłki");
            try
            {
                Jpk Jpk = new Jpk(Soap.cAdresHtml);
                Soap.AddTxt("Certyfikat :" + Jpk.Def.CrtFile);
                Jpk.Load();
                Soap.AddTxt("Dokument załadowany");
                sSessin = Jpk.Sql.GetLastSes();
                Soap.AddTxt("Identyfikator : " + sSessin); 
                // The string returned here is shown only when Response.Response is false. When it
                // is true, Code and Description are shown instead.
                string Reference = Jpk.GetStatus(sSessin); // get status
                if (Jpk.Response.Response)
                {
                    Soap.AddTxt("Wynik przesyłania : " + Jpk.Response.Code + " - " + Jpk.Response.Description);
                    if (Jpk.Response.IsUpo)
                    {
                        Soap.AddTxt("Pobrano UPO : " + Jpk.Response.Description);
                    }
                }
                else
                {
                    Soap.AddTxt("Wystąpił bład pobierania statusu sesji : " + Reference);
                }
            }
            catch (Exception ex)
            {
                Soap.AddTxt("Błąd pobierania : " + ex.Message);
            }
        }
        /// <summary>
        /// Does the whole send: certificate, load, validation, storing the files, signing, session
        /// start, blob uploads, session finish, status and saving the session. Each failure adds a
        /// message and sets WorkerError on the BackGround sender, and most of them return early.
        /// </summary>
        public static void oSendJpkWorker(object sender, DoWorkEventArgs e)
        {
            bool bOk = true;
            BackGround wrk = (BackGround)sender;
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            Chilkat.Cert certUsb = null;
            string sIssuer = "";
            if (UserUsb)
            {
                certUsb = new Chilkat.Cert();
                certUsb.SmartCardPin = OknoProc.cPin;
                // An empty reader name is passed, and the PIN comes from OknoProc.cPin. On failure
                // certUsb is set back to null, so the check for a file and a certificate below
                // fails and nothing is sent.
                if (!certUsb.LoadFromSmartcard(""))
                {
                    OknoProc.AddTekst("Błąd ustalania certyfikatu : " + certUsb.LastErrorText);
                    Util.SaveLog("Błąd ustalania certyfikatu : " + certUsb.LastErrorText);
                    certUsb = null;
                }
                else
                {
                    OknoProc.SaveCert(certUsb);
                    Soap.ClearCert();
                    Soap.AddTxt("Ustalony certyfikat : " + certUsb.SubjectCN);
                    Soap.AddTxt("Wydawca certyfikatu : " + certUsb.IssuerCN);
                    Util.SaveLog("Ustalony certyfikat (USB) : " + certUsb.SubjectCN);
                }
            }
            else
            {
                // The text of the selected combo item names the certificate. sIssuer is filled
                // only in this branch, and it is used later to choose the signing method.
                cert = CertProc.GetCertificate(Soap.oCert.SelectedItem.ToString());
                OknoProc.SaveCert(cert);
                Soap.ClearCert();
                Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);
                Soap.AddTxt("Wydawca certyfikatu : " + cert.IssuerName.Name);
                sIssuer = cert.IssuerName.Name;
                Soap.AddTxt("Numer seryjny certyfikatu : " + cert.SerialNumber);
            }
            // Both the file at Soap.cAdresHtml and one loaded certificate are required. Otherwise
            // the final branch reports the error and sets WorkerError.
            if (File.Exists(Soap.cAdresHtml) && (cert != null || certUsb != null))
            {
                Soap.AddTxt("Przetwarzanie pliku do wysłania : " + Soap.cAdresHtml);
                Jpk Jpk = new Jpk(Soap.cAdresHtml);
                Soap.AddTxt("Wysyłam dokument :" + Jpk.Def.Typ + " (" + Jpk.Def.Kod + ")");
                Soap.AddTxt("Zawartość dokumentu :" + Jpk.Def.FileXml);
                Soap.AddTxt("Adres :" + Jpk.Def.Host);
                Jpk.Load();
                // Ready is checked after Load. A document that failed to load stops here with its
                // LoadMessage, before validation or signing.
                if (!Jpk.Ready)
                {
                    OknoProc.AddError("Błąd ładowania pliku Xml : " + Jpk.Def.FileXml + " / " + Jpk.Dokument.LoadMessage);
                    wrk.WorkerError = true;
                    return;
                }
                // With no XSD configured, validation is skipped and sending goes on.
                if (string.IsNullOrEmpty(Jpk.Def.FileXsd))
                {
                    Soap.AddTxt("Brak schematu walidacji : wysyłka bez sprawdzania");
                }
                else
                {
                    Soap.AddTxt("Schemat walidacji : " + Jpk.Def.FileXsd);
                    // A validation failure reports the summary ValidateError first and then each
                    // line of ValidateTab. bOk is set to false, so the return below stops the work
                    // before any signing.
                    if (!Jpk.Dokument.Validated(Jpk.Def.FileXsd))
                    {
                        OknoProc.AddError("Błąd walidacji pliku Xml : " + Jpk.Def.FileXml);
                        OknoProc.AddError(Jpk.Dokument.ValidateError);
                        foreach (string s in Jpk.Dokument.ValidateTab)
                        {
                            OknoProc.AddError(s);
                        }
                        bOk = false;
                    }
                }
                if (!bOk)
                {
                    wrk.WorkerError = true;
                    return;
                }
                try
                {
                    OknoProc.AddError("Dokument poprawny. Przygotowuję wysyłke...");
                    // The order of steps matters: prepare the document with the Sql helper, erase
                    // the split files, then record two forms of the document under the same
                    // FileXml name. "Xml" is the source and "CmdXml" is the prepared document.
                    // "SigXml" is added once the document is signed.
                    Jpk.Dokument.PrepareXmlDok(Jpk.Sql);
                    Jpk.Dokument.EraseSplitFiles();
                    System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                    xml.PreserveWhitespace = true;
                    Jpk.Sql.AddFile("Xml", Jpk.Def.FileXml, Jpk.Dokument.GetXmlSource());
                    Jpk.Sql.AddFile("CmdXml", Jpk.Def.FileXml, Jpk.Dokument.GetXmlDok());

                    System.Xml.XmlDocument signedDocument = null;
                    // Smart-card signing returns the signed XML through the ref string. On failure
                    // the reason is only logged and signedDocument stays null, so the null check
                    // below stops the send.
                    if (certUsb != null) {
                        string sXml = "";
                        if (!SignUsb.SignXmlRef(Jpk.Dokument.GetXmlDok(),ref sXml, certUsb))
                        {
                            OknoProc.AddTekst("Brak możliwości podpisania : " + SignUsb.LastMessage);
                            Util.SaveLog("Brak możliwości podpisania : " + SignUsb.LastMessage);
                        }
                        else {
                            signedDocument = new System.Xml.XmlDocument();
                            signedDocument.PreserveWhitespace = true;
                            signedDocument.LoadXml(sXml);
                        }
                    }
                    else {
                        // For a store certificate, the issuer name decides the method. If it
                        // contains all three substrings, XadesNetLib signs through SignNet. Any
                        // other issuer, including the empty string, uses DssXades. The starting
                        // value AsItcXades is overwritten in both branches.
                        SignMethod sm = SignMethod.AsItcXades;
                        if (sIssuer.Contains("Papier") && sIssuer.Contains("Warto") && sIssuer.Contains("Wytw")) { 
                            Soap.AddTxt("Tryb wydawcy : Polska Wytwórnia Papierów Wartościowych");
                            sm = SignMethod.XadesNetLib;
                        }
                        else
                        {
                            sm = SignMethod.DssXades;
                        }
                        if (sm == SignMethod.XadesNetLib)
                        {
                            signedDocument = SignNet.signXadesBes(Jpk.Dokument.GetXmlDok(), cert);
                        }else if (sm == SignMethod.ClipperXades)
                        {
                            signedDocument = SignBes.signXadesBes(Jpk.Dokument.GetXmlDok(), cert, true, true);
                        }else if (sm == SignMethod.DssXades)
                        {
                            string sXml = "";
                            // DSS signing also returns XML through a ref string, and false leaves
                            // signedDocument null. PreserveWhitespace is set before LoadXml,
                            // because changing whitespace in signed XML changes the digests that
                            // the signature covers.
                            if (SignDss.SignXmlRef(Jpk.Dokument.GetXmlDok(), ref sXml, cert, "", true))
                            {
                                signedDocument = new System.Xml.XmlDocument();
                                signedDocument.PreserveWhitespace = true;
                                signedDocument.LoadXml(sXml);
                            }
                        }
                        else
                        {
                            signedDocument = SignEmb.signXadesBes(Jpk.Dokument.GetXmlDok(), cert, SignEmb.XadesFormat.XadesBes);
                        }
                    }
                    // Every signing path that failed ends here with signedDocument null.
                    if (signedDocument == null)
                    {
                        OknoProc.AddError("Błąd podpisu pliku Xml : " + Jpk.Def.FileXml);
                        wrk.WorkerError = true;
                        return;
                    }
                    Jpk.Sql.AddFile("SigXml", Jpk.Def.FileXml, signedDocument.OuterXml);
                    // An optional copy is saved to WorkingDir. The GUID in "N" format, 32 hex
                    // digits with no hyphens, keeps file names from colliding. Any error while
                    // saving is swallowed, so the send goes on.
                    if (Soap.SaveSignedXml)
                    {
                        try
                        {
                            signedDocument.Save(Jpk.Def.WorkingDir + "SignedXml_" + Guid.NewGuid().ToString("N") + ".Xml");
                        }
                        catch
                        { }                           
                    }
                    bOk = true;
                    if (bOk)
                    {
                        // bOk was just set to true, so SendInit always gets the signed document
                        // here. SendOkStatus then decides whether the blob parts are uploaded.
                        Jpk.SendInit(signedDocument);
                    }
                    else
                    {
                        Soap.AddTxt("Dokument zapisany bez wysyłania");
                    }
                    if (Jpk.SendOkStatus(signedDocument))
                    {
                        Soap.AddTxt("Dokument odebrany referencja : " + Jpk.Response.ReferenceNumber);
                        // Each blob part needs an x-ms-blob-type header, which an Azure Blob
                        // Storage put request needs. A part without it gets an error and is
                        // skipped, so it stays unsent and is reported below.
                        foreach (JpkBlobFile BlobFile in Jpk.Response.Blob)
                        {
                            Soap.AddTxt("Przesyłam plik : " + BlobFile.FileName);
                            if (string.IsNullOrEmpty(BlobFile.GetBlobHeader("x-ms-blob-type")))
                            {
                                BlobFile.Error = "Błąd nagłówka pliku BLOB /brak typu BlobType - nie właściwa odpowiedź serwisu/";
                                continue;
                            }
                            string sRes = Jpk.PutBlobFile(BlobFile,Jpk.BlobSendMode.AzureObject);
                            // PutBlobFile returns the HTTP status as a string. "201" (Created) is
                            // recorded as success with code 201. Any other result is passed on as
                            // the message with code 500.
                            if (sRes == "201")
                            {
                                BlobFile.SetSendResponse("", Jpk.Sql.Files, 201, true);
                            }
                            else
                            {
                                BlobFile.SetSendResponse(sRes, Jpk.Sql.Files, 500, true);
                            }
                        }
                    }
                    // The coded files are erased whether or not SendOkStatus allowed the uploads.
                    Jpk.Dokument.EraseCodedFiles();
                    // Even when a part failed, the session is still finished and its status read.
                    // In that case WorkerError is already set.
                    if (Jpk.OkStatus())
                    {
                        // The first unsent part is reported; each part keeps its own error.
                        JpkBlobFile BFile = Jpk.Response.Blob.FirstOrDefault(b => !b.Send);
                        if (BFile != null) { 
                            Soap.AddError("Błąd przesyłania pliku : " + BFile.FileName + " : " + BFile.Error);
                            wrk.WorkerError = true;
                        }else
                            Soap.AddTxt("Wszystkie pliki zostały wysłane poprawnie. Trwa finalizowanie sesji transmisji.");
                        string Reference = "";
                        Jpk.SendFinish(Jpk.Response.ReferenceNumber, Jpk.Response.Blob);
                        Reference = Jpk.GetStatus(Jpk.Response.ReferenceNumber);
                        if (Jpk.Response.Response)
                        {
                            Soap.AddTxt("Wynik przesyłania : " + Jpk.Response.Code + " - " + Jpk.Response.Description);
                            // Code "100" is reported as a session that was closed without the
                            // server confirming the data. The status of each blob part is then
                            // listed, or a note if there were no parts at all.
                            if (Jpk.Response.Code == "100")
                            {
                                Soap.AddError("Zakończono sesję przesyłania lecz serwer nie potwierdził odbioru danych");
                                if (Jpk.Response.Blob.Count == 0)
                                {
                                    Soap.AddError("Brak jakichkolwiek plików do wysłania !");
                                }
                                else {
                                    foreach (JpkBlobFile fil in Jpk.Response.Blob)
                                    {
                                        Soap.AddTxt("Plik : " + fil.FileName + " - status : " + (fil.Send ? "wysłany" : "nie wysłany") + " / " + fil.Error);
                                    }
                                }

                                wrk.WorkerError = true;
                            }
                        }
                        else
                        {
                            Soap.AddError("Wystąpił bład pobierania statusu sesji : " + Reference);
                            wrk.WorkerError = true;
                        }
                        // The session is saved whether the status check succeeded or not, but only
                        // inside this OkStatus branch.
                        Jpk.Sql.SaveSes(Jpk);
                    }
                    else if (Jpk.Response.IsErr)
                    {
                        Soap.AddError("Błąd wysyłki : " + Jpk.Response.Message);
                        wrk.WorkerError = true;
                    }
                    else if (bOk)
                    {
                        Soap.AddError("Błąd sesji");
                        wrk.WorkerError = true;
                    }
                }
                catch (Exception ex)
                {
                    Soap.AddError("Błąd przetwarzania danych !!!");
                    Soap.AddTxt(ex.Message);
                    foreach (string s in SplitLineToArray(ex.StackTrace, 200))
                    {
                        Soap.AddTxt(s);
                    }
                    File.WriteAllText(Jpk.Def.WorkingDir + "ErrorLog.Txt", ex.Message + "\n\r" + ex.StackTrace);
                    wrk.WorkerError = true;
                }
            }
            else {
                OknoProc.AddError("Brak pliku do wysłania : " + Soap.cAdresHtml);
                wrk.WorkerError = true;
            }
        }
        /// <summary>
        /// Hands the work to OknoProc.GetJpkUpoCmd. WorkerError is set only when that call throws.
        /// </summary>
        public static void oGetUpoJpkWorker(object sender, DoWorkEventArgs e)
        {
            BackGround wrk = (BackGround)sender;
            try
            {
                OknoProc.GetJpkUpoCmd();
            }
            catch (Exception ex)
            {
                OknoProc.AddError("Błąd pobierania UPO : " + ex.Message);
                wrk.WorkerError=true;
            }
        }
        /// <summary>
        /// Same pattern as oGetUpoJpkWorker, but it calls OknoProc.GetUpoCmd.
        /// </summary>
        public static void oGetUpoPitWorker(object sender, DoWorkEventArgs e)
        {
            BackGround wrk = (BackGround)sender;
            try
            {
                OknoProc.GetUpoCmd();
            }
            catch (Exception ex)
            {
                OknoProc.AddError("Błąd pobierania UPO : " + ex.Message);
                wrk.WorkerError = true;
            }
        }
        /// <summary>
        /// Checks the document only: it loads and validates it as the send does, but never signs or
        /// sends it. Unlike the send, it passes FileXsd to Validated even when it is empty.
        /// </summary>
        public static void oCheckJpkWorker(object sender, DoWorkEventArgs e)
        {
            BackGround wrk = (BackGround)sender;
            Soap.ClearCert();
            if (File.Exists(Soap.cAdresHtml))
            {
                Soap.AddTxt("Przetwarzanie pliku do weryfikacji : " + Soap.cAdresHtml);
                Jpk Jpk = new Jpk(Soap.cAdresHtml);
                Soap.AddTxt("Weryfikuję dokument :" + Jpk.Def.Typ + " (" + Jpk.Def.Kod + ")");
                Soap.AddTxt("Zawartość dokumentu :" + Jpk.Def.FileXml);
                Jpk.Load();
                if (!Jpk.Ready)
                {
                    OknoProc.AddError("Błąd ładowania pliku Xml : " + Jpk.Def.FileXml + " / " + Jpk.Dokument.LoadMessage);
                    wrk.WorkerError = true;
                    return;
                }
                Soap.AddTxt("Schemat walidacji : " + Jpk.Def.FileXsd);
                if (!Jpk.Dokument.Validated(Jpk.Def.FileXsd))
                {
                    OknoProc.AddError("Błąd walidacji pliku Xml : " + Jpk.Def.FileXml);
                    OknoProc.AddError(Jpk.Dokument.ValidateError);
                    foreach (string s in Jpk.Dokument.ValidateTab)
                    {
                        OknoProc.AddError(s);
                    }
                    wrk.WorkerError = true;
                    return;
                }
                OknoProc.AddTekst("Dokument poprawny !");
                wrk.WorkerError = true;
            }
            else
            {
                OknoProc.AddError("Brak pliku do weryfikacji : " + Soap.cAdresHtml);
                wrk.WorkerError = true;
            }
        }
        /// <summary>
        /// Checks the signature of the chosen file through SignEmb.VerifyXml, which reports its own
        /// result.
        /// </summary>
        public static void oCheckXmlWorker(object sender, DoWorkEventArgs e)
        {
            BackGround wrk = (BackGround)sender;
            Soap.ClearCert();
            if (File.Exists(Soap.cAdresHtml))
            {
                Soap.AddTxt("Przetwarzanie pliku do weryfikacji : " + Soap.cAdresHtml);
                SignEmb.VerifyXml(Soap.cAdresHtml);
                wrk.WorkerError = true;
            }
            else
            {
                OknoProc.AddError("Brak pliku do weryfikacji : " + Soap.cAdresHtml);
                wrk.WorkerError = true;
            }
        }
        /// <summary>
        /// Validates the chosen file against the schema at OknoProc.sXmlPath. It uses a new
        /// JpkDocument instead of a Jpk definition, so no FileXsd setting is involved.
        /// </summary>
        public static void oCheckXsdWorker(object sender, DoWorkEventArgs e)
        {
            BackGround wrk = (BackGround)sender;
            Soap.ClearCert();
            if (File.Exists(Soap.cAdresHtml))
            {
                Soap.AddTxt("Przetwarzanie pliku do weryfikacji : " + Soap.cAdresHtml);
                Soap.AddTxt("Schemat walidacji : " + OknoProc.sXmlPath);
                JpkDocument Doc = new JpkDocument();
                if (!Doc.LoadXml(Soap.cAdresHtml))
                {
                    OknoProc.AddTekst("Brak możliwości załadowania pliku do weryfikacji !");
                    wrk.WorkerError = true;
                    return;
                }
                if (!Doc.Validated(OknoProc.sXmlPath))
                {
                    OknoProc.AddError(Doc.ValidateError);
                    foreach (string s in Doc.ValidateTab)
                    {
                        OknoProc.AddError(s);
                    }
                    wrk.WorkerError = true;
                    return;
                }
                OknoProc.AddTekst("Dokument poprawny !");
                wrk.WorkerError = true;
            }
            else
            {
                OknoProc.AddError("Brak pliku do weryfikacji : " + Soap.cAdresHtml);
                wrk.WorkerError = true;
            }
        }
        private static string SplitLineToMultiline(string input, int rowLength)
        {
            StringBuilder result = new StringBuilder();
            StringBuilder line = new StringBuilder();

            Stack<string> words = new Stack<string>(input.Split(' ').Reverse());

            while (words.Count > 0)
            {
                string currentWord = words.Pop();
                if (currentWord.Length > rowLength)
                {
                    string firstPart = currentWord.Substring(0, rowLength);
                    string nextPart = currentWord.Substring(rowLength);

                    currentWord = firstPart;

                    words.Push(nextPart);
                }

                // Add word to line and move to next word.
                if (line.Length + currentWord.Length > rowLength)
                {
                    result.AppendLine(line.ToString());
                    line.Clear();
                }

                line.Append(currentWord + " ");
            }

            // Append last line to result
            result.Append(line);

            return result.ToString();
        }
        /// <summary>
        /// Wraps text greedily into lines of about rowLength characters, cutting words that are too
        /// long. Example with rowLength 5 and "abcdefgh ij": "abcdefgh" becomes "abcde" and "fgh"
        /// is pushed back, so the line is "abcde ". Then "fgh" needs 6+3 &gt; 5, so "abcde " is
        /// emitted, and "ij" needs 4+2 &gt; 5, so "fgh " is emitted. The last line is "ij ". Empty
        /// input gives one element, a single space.
        /// </summary>
        private static string[] SplitLineToArray(string input, int rowLength)
        {
            StringBuilder result = new StringBuilder();
            StringBuilder line = new StringBuilder();

            // Reversing before building the stack makes Pop return the words in their original
            // order. A remainder pushed back after a cut is handled next.
            Stack<string> words = new Stack<string>(input.Split(' ').Reverse());

            while (words.Count > 0)
            {
                string currentWord = words.Pop();
                if (currentWord.Length > rowLength)
                {
                    string firstPart = currentWord.Substring(0, rowLength);
                    string nextPart = currentWord.Substring(rowLength);

                    currentWord = firstPart;

                    words.Push(nextPart);
                }
                // Add word to line and move to next word.
                if (line.Length + currentWord.Length > rowLength)
                {
                    result.AppendLine(line.ToString());
                    line.Clear();
                }

                line.Append(currentWord + " ");
            }

            // Append last line to result
            result.Append(line);

            // AppendLine writes Environment.NewLine, and splitting only on '\n' leaves any '\r'
            // before it on the end of each piece.
            return result.ToString().Split('\n');
        }
        private static string[] SplitFixedWidth(string original, bool spaceBetweenItems, params int[] widths)
        {
            string[] array = new string[widths.Length];
            int startIndex = 0;
            for (int a = 0; a < widths.Length; a++)
            {
                if (startIndex < original.Length)
                {
                    int length = Math.Min(original.Length - startIndex, widths[a]);
                    array[a] = original.Substring(startIndex, length);
                    startIndex += widths[a] + (spaceBetweenItems ? 1 : 0);
                }
                else
                {
                    array[a] = string.Empty;
                }
            }
            return array;
        }

    }
}
