/*
 * Builds SOAP requests for a bank web service, sends them over HTTPS with a client certificate,
 * and records what comes back. SendPrzelew copies the given transfer document and, when signing is
 * on, signs its SOAP Body and wraps the result in a new envelope. It then posts it through
 * SendSoap and writes the response or the error body to files. GetStatemet posts a stored command
 * the same way and either saves the raw reply or pulls a base64 PDF out of it and opens it. The
 * PkoDef instance in def carries the flags, paths and identifiers those steps read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace XadesXml.Pekao
{
   class PkoSend
    {
        #region Parametry polaczenia 
       
        /// <summary>
        /// Read from the "PkoUrl" app setting; the fixed address applies only when that key is
        /// absent. Both public senders post here.
        /// </summary>
        private string Url = System.Configuration.ConfigurationManager.AppSettings["PkoUrl"] ?? "https://www.pekaobiznes24.pl/pekao-ccs/ccs00101";
        #endregion
        /// <summary>
        /// Its Sign and Send flags decide whether SendPrzelew signs and whether it posts. AppDir
        /// and GUID build the names of the response and error files.
        /// </summary>
        public PkoDef def = new PkoDef();


        #region Przelew
       
        /// <summary>
        /// Returns true when the document was posted and the reply saved, and also when sending is
        /// switched off. Returns false when the Body is missing or posting failed. cert
        /// authenticates the TLS connection and certsign signs the payload. The two may differ.
        /// </summary>
        public bool SendPrzelew(XmlDocument oPrzelew, X509Certificate2 cert, X509Certificate2 certsign, string cIdPrzelew)
        {
            // Work on a copy with a UTF-8 declaration, so the caller's document is left untouched.
            XmlDocument oWysylka = XmlDok(oPrzelew);
            // Starts true so that a run with def.Send off reports success after only preparing the
            // payload.
            bool lOk = true;
            string cData = "";
           

         
            if (def.Sign && certsign != null)
            {
                XmlNamespaceManager ns = new XmlNamespaceManager(oWysylka.NameTable);
                ns.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                // The prefix is bound to the SOAP 1.1 envelope URI, so this matches a Body in that
                // namespace whatever prefix the document itself uses.
                XmlNode oNode = oWysylka.SelectSingleNode("//soapenv:Body", ns);

                if (oNode != null)
                {
                    Soap.AddTxt("Pobrano dokument do podpisu");
                    // Only the Body's inner XML is signed, not the Body element or the rest of the
                    // envelope. The signed result must parse as one XML document for the next
                    // lines.
                    cData = Sign.SignOut(certsign, oNode.InnerXml);
                  
                    XmlDocument oPodpis = new XmlDocument();
                    oPodpis.LoadXml(cData);
                    // What is sent is the signed document inside its SOAP envelope.
                    cData = XmlDok(Envelope(oPodpis)).InnerXml;
                }
                else
                {
                    Soap.AddTxt("Nie można pobrać zawartości pliku do podpisu");
                    // Signing was requested but there is nothing to sign, so nothing is sent.
                    return false;
                }
            }
            else
            {
                    // Without signing, the copied document goes out as it is, declaration
                    // included, because XmlDocument.InnerXml includes the declaration node.
                    cData = oWysylka.InnerXml;
            }

            if (def.Send)
            {
                // Reset so that any exception below leaves the result false.
                lOk = false;
                try
                {
                    string cRes = SendSoap(Url, "DomesticTransfer", cert, cData);
                    Soap.AddTxt("Response -> " + cRes);
                    // The file name joins AppDir, GUID and the transfer id. Repeating a transfer
                    // id within the same GUID overwrites the earlier response file.
                    File.WriteAllText(def.AppDir + "Reponse_" + def.GUID + cIdPrzelew + ".Xml", cRes);
                    // Runs only after the response file was written. A failure here is caught
                    // below and turns the result false even though the server already answered.
                    def.SaveSql();
                    lOk = true;
                }
                catch (WebException ex)
                {
                    Soap.AddTxt("Błąd Web : " + ex.Message);
                    // ProtocolError means the server did reply, with an HTTP error status, so
                    // ex.Response holds an HttpWebResponse to report.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        Soap.AddTxt("Status Code : " + ((HttpWebResponse)ex.Response).StatusCode);
                        Soap.AddTxt("Status Description : " + ((HttpWebResponse)ex.Response).StatusDescription);

                    }
                    // Other failure kinds, such as timeouts or name resolution, can leave Response
                    // null. Then only the message above is logged.
                    if (ex.Response != null)
                    {
                        using (var stream = ex.Response)
                        using (var response = (HttpWebResponse)stream)
                        {
                            Soap.AddTxt("Error Code : " + response.StatusCode);
                            using (Stream data = stream.GetResponseStream())
                            using (var reader = new StreamReader(data))
                            {
                                string text = reader.ReadToEnd();
                                File.WriteAllText(def.AppDir + "Error_" + def.GUID + cIdPrzelew + ".Xml", text);
                                // Splits the body into 200-character pieces for the log. For
                                // example, 450 characters give pieces of 200, 200 and 50, and an
                                // empty body gives none.
                                while (text.Length > 0)
                                {
                                    if (text.Length <= 200)
                                    {
                                        Soap.AddTxt("Linia : " + text);
                                        text = "";
                                    }
                                    else
                                    {
                                        Soap.AddTxt("Linia : " + text.Substring(0, 200));
                                        text = text.Substring(200);
                                    }
                                }

                            }
                        }
                    }
                 
                }
                catch (Exception ex)
                {
                    Soap.AddTxt("Błąd : " + ex.Message);
                    // The stack trace is logged in the same 200-character pieces as the error body
                    // above.
                    string cBlad = ex.StackTrace;
                    while (cBlad.Length > 0)
                    {
                        if (cBlad.Length <= 200)
                        {
                            Soap.AddTxt("Linia : " + cBlad);
                            cBlad = "";
                        }
                        else
                        {
                            Soap.AddTxt("Linia : " + cBlad.Substring(0, 200));
                            cBlad = cBlad.Substring(200);
                        }
                    }

                }
            }
            return lOk;
        }
        #endregion


        #region Wyslanie polecenia GetStatement
        /// <summary>
        /// Posts the command stored in cFileDef and returns true once the reply is handled. A
        /// missing command file, a web failure or a bad reply gives false. With lShowPdf the reply
        /// is searched for a PDF report; otherwise the whole reply goes to cFileOut.
        /// </summary>
        public bool GetStatemet(X509Certificate2 cert, string cFileDef, string cFileOut, bool lShowPdf )
        {
            bool lOk = false;
            XmlDocument oCmd = new XmlDocument();
            
            if (File.Exists(cFileDef))
            {
                try
                {
                    oCmd.Load(cFileDef);
                    // The file's XML is sent as it stands; no envelope or signature is added here.
                    string cCmd = oCmd.InnerXml;
                    string cRes = SendSoap(Url, "GetStatement", cert, cCmd);
                    Soap.AddTxt("Wyciąg pobrany prawidłowo !");


                    if (lShowPdf)
                    {
                        XmlDocument oRes = new XmlDocument();
                        oRes.LoadXml(cRes);

                        XmlNamespaceManager ns = new XmlNamespaceManager(oRes.NameTable);
                        ns.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                        ns.AddNamespace("ns25", "urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01");
                        ns.AddNamespace("ns17", "urn:ca:std:ccs:tech:xsd:rpts.005.001.02");
                        // The XPath prefix is bound to the report schema URI, so the first RptDtls
                        // in that namespace is found under any document prefix.
                        XmlNode oRptDtls = oRes.SelectSingleNode("//ns17:RptDtls", ns);

                        if (oRptDtls != null)
                        {
                            string cNazwaPlikPdf = "";
                            string cTrescPdf = "";

                            string cRptDtls = oRptDtls.InnerXml;

                            // Children are matched on their prefixed name, so only RptNm and
                            // RptFile written with the ns17 or ns19 prefix count. If either
                            // appears twice, the later one wins.
                            foreach (XmlNode o in oRptDtls.ChildNodes)
                            {
                                Soap.AddTxt("Item : "+o.Name);
                                
                                if (o.Name == "ns17:RptNm")
                                {
                                    cNazwaPlikPdf = o.InnerText;
                                }
                                else
                                {
                                    if (o.Name == "ns19:RptNm")
                                    {
                                        cNazwaPlikPdf = o.InnerText;
                                    }
                                    else
                                    {
                                        
                                        if (o.Name == "ns17:RptFile")
                                        {
                                            cTrescPdf = o.InnerText;
                                        }
                                        else
                                        {
                                            if (o.Name == "ns19:RptFile")
                                            {
                                                cTrescPdf = o.InnerText;
                                            }
                                        }
                                        
                                    }
                                   
                                }
                            }
                           
                            Soap.AddTxt("Zapis PDF do pliku " + cNazwaPlikPdf + " !");
                            // Both a name and content are needed. A reply without RptDtls, or with
                            // neither child, writes nothing and still reports success.
                            if (! string.IsNullOrEmpty(cNazwaPlikPdf) && !string.IsNullOrEmpty(cTrescPdf))
                            {
                                // Only the last path segment is kept and its extension is forced
                                // to .pdf; for example "out/wyc_01.txt" becomes "wyc_01.pdf". The
                                // file lands in the current working directory.
                                string cPlikPdf = Path.GetFileName(cNazwaPlikPdf);
                                if (string.IsNullOrEmpty(cPlikPdf))
                                {
                                    // A name ending in a separator leaves no file name. The
                                    // exception is caught below and the method returns false.
                                    throw new InvalidDataException("Nieprawidłowa nazwa pliku /" + cNazwaPlikPdf + "/");
                                }
                                cPlikPdf = Path.ChangeExtension(cPlikPdf, ".pdf");
                                // Content that is not valid base64 throws FormatException here,
                                // which the general catch turns into a false result.
                                var toByteArray = Convert.FromBase64String(cTrescPdf);
                                File.WriteAllBytes(cPlikPdf, toByteArray);
                                // UseShellExecute opens the file in the application the system
                                // associates with .pdf; Mono would run the file itself, so there the
                                // desktop's opener (xdg-open) gets it.
                                if (Type.GetType("Mono.Runtime") != null)
                                    Process.Start("xdg-open", "\"" + cPlikPdf + "\"");
                                else
                                    Process.Start(new ProcessStartInfo(cPlikPdf) { UseShellExecute = true });
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(cNazwaPlikPdf))
                                {
                                    Soap.AddTxt("Brak zawartości pliku");
                                    // The report details go to a fixed file in the working
                                    // directory, so each such failure replaces the previous one.
                                    File.WriteAllText("ErrorPdf.Xml", cRptDtls);
                                }

                            }
                           

                        }
                       

                    }
                    else
                    {
                        File.WriteAllText(cFileOut, cRes);
                    }
                   
                    lOk = true;
                }
                catch (WebException ex)
                {
                    Soap.AddTxt("Błąd Web : " + ex.Message);
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        Soap.AddTxt("Status Code : " + ((HttpWebResponse)ex.Response).StatusCode);
                        Soap.AddTxt("Status Description : " + ((HttpWebResponse)ex.Response).StatusDescription);
                        
                    }

                    if (ex.Response != null)
                    {
                        using (var stream = ex.Response)
                        using (var response = (HttpWebResponse)stream)
                        {
                            Soap.AddTxt("Error Code : " + response.StatusCode);
                            using (Stream data = stream.GetResponseStream())
                            using (var reader = new StreamReader(data))
                            {
                                string text = reader.ReadToEnd();
                                // Unlike transfers, the error file name has no request id, so only
                                // the latest statement error per GUID is kept.
                                File.WriteAllText(def.AppDir + "Error_" + def.GUID + ".Xml", text);
                                while (text.Length > 0)
                                {
                                    if (text.Length <= 200)
                                    {
                                        Soap.AddTxt("Linia : " + text);
                                        text = "";
                                    }
                                    else
                                    {
                                        Soap.AddTxt("Linia : " + text.Substring(0, 200));
                                        text = text.Substring(200);
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        Soap.AddTxt("Brak odpowiedzi z serwera..");
                    }
                    
                }
                catch (Exception ex)
                {
                    Soap.AddTxt("Błąd pobrania danych wyciągu /" + ex.Message + "/ !");
                }
            }
            else
            {
                Soap.AddTxt("Brak pliku do załadowania polecenia /" + cFileDef + "/ !");
            }

            return lOk;
        }

        #endregion
        #region Validacja_formatu
        /// <summary>
        /// Validates an XML file against every *.Xsd in a fixed directory plus the SOAP envelope
        /// schema. Because a handler is attached, problems are reported through ValidationCallBack
        /// rather than thrown, and the method returns nothing.
        /// </summary>
        private void ValidateXml(string cFileXml)
        {
            DirectoryInfo oInfo = new DirectoryInfo(@"D:\TEMP\PEKAOCONNECT");
            FileInfo[] aFiles = oInfo.GetFiles("*.Xsd");


            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);

            // Here the second argument is a URL, so that schema is fetched through the default
            // resolver when the set is built.
            settings.Schemas.Add("http://schemas.xmlsoap.org/soap/envelope/", "http://schemas.xmlsoap.org/soap/envelope/");
            foreach (FileInfo fFT in aFiles)
            {
                // Each schema is keyed by the namespace that TargetNameSpace reads from its text.
                // A file where none is found is keyed by an empty string.
                settings.Schemas.Add(TargetNameSpace(fFT.FullName), fFT.FullName);
            }
 
            // Reading to the end drives validation over the whole document; the events go to the
            // callback.
            XmlReader reader = XmlReader.Create(cFileXml, settings);
 
            while (reader.Read()) ;
        }
 
        /// <summary>
        /// Finds the value by plain text search, not by parsing. It skips the 15 letters of
        /// "targetNamespace" plus two characters, expected to be =", and cuts one character before
        /// the next space. For example, from targetNamespace="urn:x" xmlns it skips to urn:x"
        /// xmlns, finds the space at index 6 and keeps "urn:x".
        /// </summary>
        private string TargetNameSpace(string cFile)
        {
            string cTargetNameSpce = "";
            string cSchemat = File.ReadAllText(cFile);
            // < xs:schema targetNamespace = "urn:control-net"

            int nPoz = cSchemat.IndexOf("targetNamespace", 0);
            // A match at index 0 counts as not found, the same as -1.
            if (nPoz > 0)
            {
                cTargetNameSpce = cSchemat.Substring(nPoz+ 15+2);
                nPoz = cTargetNameSpce.IndexOf(" ");
                if (nPoz > 0)
                {
                    cTargetNameSpce = cTargetNameSpce.Substring(0, nPoz-1).Trim();
                }
            }
            return cTargetNameSpce;
        }
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            // Warnings are logged with a fixed text prefixed to the parser's own message;
            // everything else is logged as a validation error.
            if (args.Severity == XmlSeverityType.Warning)
                Soap.AddTxt("Warning: Matching schema not found.  No validation occurred." + args.Message);
            else
               Soap.AddTxt("Validation error: " + args.Message);
        }
        #endregion Validacja_formatu
        #region Tworzenie ogólnych wiadomości                                                           
        /// <summary>
        /// Returns a new document holding a deep copy of the given root, preceded by a UTF-8
        /// declaration.
        /// </summary>
        private XmlDocument XmlDok(XmlDocument oDocument)
        {
            XmlDocument oDok = new XmlDocument();
            XmlDeclaration xmlDeclaration = oDok.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement oElement = oDok.DocumentElement;
            // The new document has no root yet, so the reference node is null and the declaration
            // is simply appended. The root then follows it.
            oDok.InsertBefore(xmlDeclaration, oElement);
            XmlNode oMess = oDok.ImportNode(oDocument.DocumentElement, true);
            oDok.AppendChild(oMess);

            return oDok;
        }
      

        /// <summary>
        /// Wraps a deep copy of the given root in a SOAP 1.1 Envelope with an empty Header and a
        /// Body. The result has no XML declaration; SendPrzelew adds one through XmlDok.
        /// </summary>
        private XmlDocument Envelope(XmlDocument oDocument)
        {
            string cNameSpace = "http://schemas.xmlsoap.org/soap/envelope/";
            string cPrefix = "soapenv";
            XmlDocument oDok = new XmlDocument();

            XmlElement oEnv = oDok.CreateElement(cPrefix, "Envelope", cNameSpace);
            XmlElement oHeader = oDok.CreateElement(cPrefix, "Header", cNameSpace);
            oEnv.AppendChild(oHeader);
            XmlElement oBody = oDok.CreateElement(cPrefix, "Body", cNameSpace);
            XmlNode oMess = oDok.ImportNode(oDocument.DocumentElement, true);
            oBody.AppendChild(oMess);
            oEnv.AppendChild(oBody);
            oDok.AppendChild(oEnv);

            return oDok;
        }

        #endregion

        #region Obsluga_wyslania_komunikatu



        /// <summary>
        /// Obsluga pobrania i wyslania Soap -> wynik pobrania..
        /// </summary>
        /// <param name="cAdres"></param>
        /// <returns></returns>
        public string SendSoap(string cAdres, string cAction, X509Certificate2 cert, string cEnv)
        {
            
            string cResponseFromServer = "";
    
            // These are process-wide ServicePointManager settings, so every later HttpWebRequest
            // in the process uses them too, not just this call.
            IgnoreBadCertificates();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(cAdres);
               
            if (!string.IsNullOrEmpty(cAction))
            {
                // Set only when an action is given. The value is sent as given, without
                // surrounding quotes.
                request.Headers.Add("SOAPAction", cAction);
            }

            request.ContentType = "text/xml; charset=\"utf-8\"";
            
            request.Accept = "text/xml";
            
            request.Method = "POST";
          
            // Both timeouts are in milliseconds, 100 seconds each. Timeout covers getting the
            // request stream and the response; ReadWriteTimeout covers reading and writing the
            // streams.
            request.Timeout = 100000;
          
            request.ReadWriteTimeout = 100000;
    
            // The connection is closed after each exchange rather than reused for the next
            // request.
            request.KeepAlive = false;

            // Presented to the server when it asks for client authentication during the TLS
            // handshake.
            request.ClientCertificates.Add(cert);
            

            // Disposing the writer flushes and closes the request stream, which must happen before
            // GetResponse can complete the request.
            using (Stream stream = request.GetRequestStream())
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(cEnv);
            }

            // An HTTP error status arrives as a WebException here, which both public callers
            // catch.
            using (WebResponse response = request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    cResponseFromServer = GetResponseDataFromStream(stream);
                }
            }

       

            return cResponseFromServer;
        }

        /// <summary>
        /// Ustawienie protokołów TLS i walidacji certyfikatu serwera
        /// </summary>
        public static void IgnoreBadCertificates()
        {
            // Limits outgoing connections to TLS 1.0, 1.1 and 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
        }
        private static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A server certificate is accepted only when the framework reported no chain, name or
            // availability errors for it.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static String GetResponseDataFromStream(Stream stream)
        {
            // The reader detects the encoding from a byte order mark and otherwise reads UTF-8.
            // The caller disposes the underlying stream.
            return new StreamReader(stream).ReadToEnd();
        }


        #endregion


    }
}
