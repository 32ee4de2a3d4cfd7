/*
 * Runs an exchange with an HTTP gateway: a signed init XML is POSTed, the encrypted report bytes
 * are PUT to a URL, a finish request is POSTed, and status is fetched by GET. The constructor
 * reads settings through eSprDef and, for a non-empty path, opens eSprSql with them. Each request
 * goes through HttpPostData, HttpPutData or HttpGet, which record the HTTP status in LastResponse
 * and return either the reply body or an "ErrorWeb:" text rather than throwing. LoadResponse sorts
 * JSON replies by keyword into the shared Response object and sets okResponse. The reference
 * number it stores from the init reply is what SendFinish later sends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XadesXml.eSprawozdanie
{
    public class eSpr
    {
        /// <summary>
        /// Set to true only by Load, when Document.LoadXml succeeds, and never reset in this class.
        /// </summary>
        public bool Ready;
        public eSprDef Def;
        /// <summary>
        /// Document and Response are created once and reused by every call, so values from an
        /// earlier reply stay in Response until a later reply overwrites them.
        /// </summary>
        public eSprDocument Document = new eSprDocument();
        public eSprResponse Response = new eSprResponse();

        public eSprSql Sql;
        /// <summary>
        /// Shared success flag read by OkStatus and SendOkStatus. Only LoadResponse sets it to
        /// true; SendInit and SendFile clear it, and GetStatus does not.
        /// </summary>
        private bool okResponse;
        /// <summary>
        /// Reset to 0 at the start of each request, then set to the HTTP status, or to 500 or 400
        /// when no status is available.
        /// </summary>
        private int LastResponse;  //web response code
        private string FileDef = "";

        /// <summary>
        /// Holds the text of the last init document passed to either SendInit overload.
        /// </summary>
        public string SignedXml = "";
        /// <summary>
        /// Namespace URI used for the FinishRequest root and by the CreateXml and CreateXmlNode
        /// overloads that take no cNs argument.
        /// </summary>
        private string cNameSpace = "http://request.finish.svc.gtw.espr.apps.akmf.pl/2018/07/31/0001";

        /// <summary>
        /// Both SendInit overloads call Sql.AddFile, so they need an instance built with a
        /// non-empty path; otherwise Sql stays null.
        /// </summary>
        public eSpr(string cFile)
        {
            this.FileDef = cFile;
            Def = new eSprDef(FileDef);
            if (!string.IsNullOrEmpty(FileDef)) Sql = new eSprSql(Def.Sql, Def.WorkingDir);
        }

        public void Load()
        {
            if (Document.LoadXml(Def.FileXml, this)) Ready = true;
        }

        /// <summary>
        /// The order of the keyword checks matters: replies with exceptions or a UPO can also
        /// contain ReferenceNumber, so those cases are tested first. For example, a reply holding
        /// ReferenceNumber, Timestamp and PackageSignature, but neither keyword, reaches the third
        /// branch and sets Url. A reply that fails to parse is written to ErrorLog.Txt, replacing
        /// any earlier log, and okResponse is left as it was.
        /// </summary>
        private void LoadResponse(string cXml)
        {
            //zdiagnozować co przyszło?
            if (cXml.IndexOf("Exceptions") > 0)
            {
                //Exceptions coś jest nie tak z przyszło
                try
                {
                    // GetValue returns null for a missing key, so the ToString calls throw on an
                    // absent field and the reply ends up in the catch below.
                    JObject rss = JObject.Parse(cXml);
                    Response.ServiceCode = rss.GetValue("ServiceCode").ToString();
                    Response.ServiceName = rss.GetValue("ServiceName").ToString();
                    Response.ReferenceNumber = rss.GetValue("ReferenceNumber").ToString();
                    Response.TimeStamp = rss.GetValue("Timestamp").ToString();
                    JObject rss1 = (JObject)rss.GetValue("Exceptions");
                    // An Exception value that is not an array makes this cast throw, which also
                    // ends in the catch.
                    JArray ja = (JArray)rss1.GetValue("Exception");
                    // A non-empty ReferenceNumber counts as success only when no exception is
                    // listed. Only the first listed exception is kept.
                    if (!string.IsNullOrEmpty(Response.ReferenceNumber) && ja.Count == 0)
                    {
                        okResponse = true;
                    }
                    else if (ja.Count > 0)
                    {
                        JObject rss2 = (JObject)ja[0];
                        Response.Message = rss2.GetValue("ExceptionDescription").ToString();
                        Response.Code = rss2.GetValue("ExceptionCode").ToString();
                        Response.IsErr = true;
                    }
                }
                catch (Exception e)
                {
                    // WorkingDir is joined by plain concatenation, so it must end with a path
                    // separator for the log to land inside that directory.
                    string errorStr = "Error JSON response:\n\r";
                    errorStr += e.Message + "\n\r";
                    errorStr += cXml + "\n\r\n\r" + e.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", errorStr);
                }
            }
            else if (cXml.IndexOf("UPO") > 0)
            {
                try
                {
                    JObject rss = JObject.Parse(cXml);
                    Response.ReferenceNumber = rss.GetValue("ReferenceNumber").ToString();
                    Response.TimeStamp = rss.GetValue("Timestamp").ToString();
                    JObject rss1;
                    // A missing UPO key gives null, and a non-object value makes the cast throw.
                    // The inner catch maps both cases to null, so the reply is then read as an
                    // error from Details and Code.
                    try
                    {
                        rss1 = (JObject)rss.GetValue("UPO");
                    }
                    catch (Exception)
                    {
                        rss1 = null;
                    }
                    if (rss1 != null)
                    {
                        Response.Upo = rss1.GetValue("value").ToString();
                        okResponse = true;
                    }
                    else
                    {
                        // This branch uses the Details field rather than Message for the error
                        // text.
                        Response.Message = rss.GetValue("Details").ToString();
                        Response.Code = rss.GetValue("Code").ToString();
                        Response.IsErr = true;
                    }
                }
                catch (Exception e)
                {
                    string errorStr = "Error JSON response:\n\r";
                    errorStr += e.Message + "\n\r";
                    errorStr += cXml + "\n\r\n\r" + e.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", errorStr);
                }
            }
            else if (cXml.IndexOf("ReferenceNumber") > 0)
            {
                //Init OK
                try
                {
                    JObject rss = JObject.Parse(cXml);
                    Response.ReferenceNumber = rss.GetValue("ReferenceNumber").ToString();
                    Response.TimeStamp = rss.GetValue("Timestamp").ToString();
                    // The upload URL sits three objects deep. FileSignature must be a single
                    // object rather than an array, or the cast throws and the reply is logged.
                    JObject rss1 = (JObject)rss.GetValue("PackageSignature");
                    JObject rss2 = (JObject)rss1.GetValue("FileSignatureList");
                    JObject rss3 = (JObject)rss2.GetValue("FileSignature");
                    Response.Url = rss3.GetValue("URL").ToString();
                    okResponse = true;
                }
                catch (Exception e)
                {
                    string errorStr = "Error JSON response:\n\r";
                    errorStr += e.Message + "\n\r";
                    errorStr += cXml + "\n\r\n\r" + e.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", errorStr);
                }
            }
            else
            {
                //coś to źle wysłane i nie wiadomoo co
                try
                {
                    // Fallback for any other body. An "ErrorWeb:" text from the HTTP helpers that
                    // contains none of the keywords lands here and, because it is not JSON, is
                    // logged.
                    JObject rss = JObject.Parse(cXml);
                    Response.Message = rss.GetValue("Message").ToString();
                    Response.Code = rss.GetValue("Code").ToString();
                    // In this error form the request id is stored as the reference number.
                    Response.ReferenceNumber = rss.GetValue("RequestId").ToString();
                    Response.IsErr = true;
                }
                catch (Exception e)
                {
                    string errorStr = "Error JSON error response:\n\r";
                    errorStr += e.Message + "\n\r";
                    errorStr += cXml + "\n\r\n\r" + e.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", errorStr);
                }
            }
        }

        public bool SendOkStatus(XmlDocument oDocument)
        {
            return okResponse;
        }

        /// <summary>
        /// Reports the flag as left by the most recent send or parsed reply.
        /// </summary>
        public bool OkStatus()
        {
            return okResponse;
        }

        /// <summary>
        /// Posts to Def.Host + "finish", so Host must end with a slash. The reference number comes
        /// from Response, and the package and file names come from Document. The reply is not
        /// parsed, so Response and okResponse stay unchanged.
        /// </summary>
        public void SendFinish()
        {
            string endPoint = "finish";
            XmlDocument docu = new XmlDocument();
            docu.PreserveWhitespace = true;
            XmlDeclaration dc = docu.CreateXmlDeclaration("1.0", "UTF-8", "no");
            // The document has no element yet, so root is null and InsertBefore appends the
            // declaration as the first child, ahead of the FinishRequest element added next.
            XmlElement root = docu.DocumentElement;
            docu.InsertBefore(dc, root);
            string nsServ = "http://types.svc.gtw.espr.apps.akmf.pl/2018/07/31/0001";
            string prefixSvcFin = "svcFinishRequest";
            string prefixSvc = "svcTypes";

            XmlElement INIT = docu.CreateElement(prefixSvcFin, "FinishRequest", cNameSpace);

            docu.AppendChild(INIT);

            docu.DocumentElement.SetAttribute("xmlns:" + prefixSvc, nsServ);
            // Every child element uses cNameSpace under the svcFinishRequest prefix.
            var oReferenceNumber = CreateXml(docu, prefixSvcFin, "ReferenceNumber", this.Response.ReferenceNumber);
            INIT.AppendChild(oReferenceNumber);

            XmlNode oPackageSignature = CreateXmlNode(docu, prefixSvcFin, "PackageSignature");
            XmlElement oPackageName = CreateXml(docu, prefixSvcFin, "PackageName", this.Document.FileZip);
            oPackageSignature.AppendChild(oPackageName);
            XmlNode oFileSignatureList = CreateXmlNode(docu, prefixSvcFin, "FileSignatureList");
            XmlNode oFileSignature = CreateXmlNode(docu, prefixSvcFin, "FileSignature");
            XmlElement oFileName = CreateXml(docu, prefixSvcFin, "FileName", this.Document.FileAes);
            oFileSignature.AppendChild(oFileName);
            oFileSignatureList.AppendChild(oFileSignature);
            oPackageSignature.AppendChild(oFileSignatureList);
            INIT.AppendChild(oPackageSignature);


            // InnerXml includes the XML declaration, so it is part of the posted body.
            string responseFinish = HttpPostData(Def.Host + endPoint, docu.InnerXml, PostFormat.Xml);

            if (Soap.SaveInitRetXml)
            {
                // A failed save of the reply copy is swallowed and does not affect the send.
                try
                {
                    File.WriteAllText(Def.WorkingDir + "Finish_" + Guid.NewGuid().ToString("N") + ".Json", responseFinish);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The overloads without cNs place the element in cNameSpace. Setting InnerText escapes
        /// markup characters in the content.
        /// </summary>
        private XmlElement CreateXml(XmlDocument oDok, string cPrefiks, string cTagName, string cContent, List<XmlAttr> aAttr)
        {
            XmlElement oNew = oDok.CreateElement(cPrefiks, cTagName, this.cNameSpace);
            oNew.InnerText = cContent;
            foreach (var item in aAttr)
            {
                oNew.SetAttribute(item.Name, item.Value);
            }
            return oNew;
        }

        private XmlElement CreateXml(XmlDocument oDok, string cPrefiks, string cTagName, string cContent, List<XmlAttr> aAttr, string cNs)
        {
            XmlElement oNew = oDok.CreateElement(cPrefiks, cTagName, cNs);
            oNew.InnerText = cContent;
            foreach (var item in aAttr)
            {
                oNew.SetAttribute(item.Name, item.Value);
            }
            return oNew;
        }

        private XmlElement CreateXml(XmlDocument oDok, string cPrefiks, string cTagName, string cContent)
        {
            XmlElement oNew = oDok.CreateElement(cPrefiks, cTagName, this.cNameSpace);
            oNew.InnerText = cContent;
            return oNew;
        }

        private XmlElement CreateXml(XmlDocument oDok, string cPrefiks, string cTagName, string cContent, string cNs)
        {
            XmlElement oNew = oDok.CreateElement(cPrefiks, cTagName, cNs);
            oNew.InnerText = cContent;
            return oNew;
        }

        private XmlNode CreateXmlNode(XmlDocument oDok, string cPrefiks, string cTagName)
        {
            XmlNode oNew = oDok.CreateElement(cPrefiks, cTagName, this.cNameSpace);
            return oNew;
        }

        private XmlNode CreateXmlNode(XmlDocument oDok, string cPrefiks, string cTagName, string cNs)
        {
            XmlNode oNew = oDok.CreateElement(cPrefiks, cTagName, cNs);
            return oNew;
        }

        /// <summary>
        /// Builds the address by concatenation; for example, cUrl "X/" and cReferenceId "R1" give
        /// "X/status/R1". okResponse is not cleared first, so an earlier true value survives a
        /// status reply that fails to parse.
        /// </summary>
        public void GetStatus(string cUrl, string cReferenceId)
        {
            string endPoint = "status";
            string responseStr = HttpGet(cUrl + endPoint + "/" + cReferenceId);
            if (Soap.SaveInitRetXml)
            {
                try
                {
                    File.WriteAllText(Def.WorkingDir + "Status_" + Guid.NewGuid().ToString("N") + ".Json", responseStr);
                }
                catch (Exception)
                {
                }
            }
            LoadResponse(responseStr);
        }

        /// <summary>
        /// okResponse is cleared after the post but before parsing, so the flag reflects only this
        /// reply. Response.IsErr is never cleared, so it can stay true from an earlier call.
        /// </summary>
        public string SendInit(XmlDocument oDocument)
        {
            String endPoint = "init";
            string responseStr = "";
            SignedXml = oDocument.InnerXml;
            string postStr = oDocument.InnerXml;
            responseStr = HttpPostData(Def.Host + endPoint, postStr, PostFormat.Xml);
            okResponse = false;
            if (Soap.SaveInitRetXml)
            {
                try
                {
                    File.WriteAllText(Def.WorkingDir + "InitRet_" + Guid.NewGuid().ToString("N") + ".Xml", responseStr);
                }
                catch (Exception)
                {
                }
            }
            Sql.AddFile("Init", "InitUpload.Xml", responseStr);
            LoadResponse(responseStr);
            Soap.AddTxt("Dokument inicjalizacji transmisji wysłany");
            return responseStr;
        }

        /// <summary>
        /// Differs from the other overload: it saves the reply outside any try, so a write failure
        /// propagates. It also sends no Soap.AddTxt message.
        /// </summary>
        public string SendInit(string cFileName)
        {
            // This overload always writes InitUpload.Xml.
            string endPoint = "init";
            string responseStr = "";

            XmlDocument xml = new XmlDocument();
            // Keeps the file's whitespace exactly as it is in the posted text.
            xml.PreserveWhitespace = true;
            xml.Load(cFileName);
            SignedXml = xml.InnerXml;
            string postStr = xml.InnerXml;
            responseStr = HttpPostData(Def.Host + endPoint, postStr, PostFormat.Xml);
            File.WriteAllText(Def.WorkingDir + "InitUpload.Xml", responseStr);
            okResponse = false;
            Sql.AddFile("Init", "InitUpload.Xml", responseStr);
            LoadResponse(responseStr);
            return responseStr;
        }

        /// <summary>
        /// The body is Document.AesData, sent as raw bytes with no content type. Success means
        /// HttpPutData returned "OK", the name of status 200; a 201 reply gives "Created" and
        /// counts as failure. okResponse is cleared here and not set again, so OkStatus returns
        /// false after this call whatever the outcome.
        /// </summary>
        public bool SendFile(string cUrl)
        {
            string responseStr = HttpPutData(cUrl, Document.AesData);
            okResponse = false;
            if (Soap.SaveInitRetXml)
            {
                try
                {
                    File.WriteAllText(Def.WorkingDir + "Upload_" + Guid.NewGuid().ToString("N") + ".Xml", responseStr);
                }
                catch (Exception)
                {
                }
            }
            if (responseStr == "OK")
            {
                Soap.AddTxt("Dokument sprawozdania wysłany");
            }
            else
            {
                Soap.AddTxt("Błąd wysyłki dokumentu");
            }
            return responseStr == "OK" ? true : false;
        }

        private enum PostFormat
        {
            Xml,
            Json
        }

        /// <summary>
        /// Status of the most recent request; 0 means none was recorded.
        /// </summary>
        public int WebResponse
        {
            get { return LastResponse; }
        }

        /// <summary>
        /// Accepts the server certificate only when the runtime reports no policy errors at all.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends the request as HTTP/1.0 without keep-alive. Returns the body for status 200. An
        /// error status that carries a body makes GetResponse throw, and that body is returned so
        /// LoadResponse can parse the gateway's error JSON. A failure with no response returns
        /// "ErrorWeb:" and sets LastResponse to 500. Any other success status falls through,
        /// returns null and leaves LastResponse at 0.
        /// </summary>
        private string HttpPostData(string destinationUrl, string requestData, PostFormat format)
        {
            LastResponse = 0;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);
            request.ServerCertificateValidationCallback = ValidateServerCertificate;
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            byte[] Data = Encoding.UTF8.GetBytes(requestData);
            if (format == PostFormat.Xml)
            {
                request.ContentType = "application/xml; encoding='utf-8'";
            }
            else
            {
                request.ContentType = "application/json; encoding='utf-8'";
            }

            // ContentLength counts UTF-8 bytes, not characters; for example, "ż" counts as 2.
            request.ContentLength = Data.Length;
            request.Method = "POST";
            try
            {
                Stream mystream = request.GetRequestStream();
                mystream.Write(Data, 0, Data.Length);
                mystream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    LastResponse = (int)response.StatusCode;
                    StreamReader streamReader = new StreamReader(response.GetResponseStream());
                    return streamReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    LastResponse = 500;
                    return "ErrorWeb:" + ex.Message;
                }
                LastResponse = (int)((HttpWebResponse)ex.Response).StatusCode;
                string strResonse = "No response";
                using (WebResponse response = ex.Response)
                {
                    using (Stream data1 = response.GetResponseStream())
                    using (var reader = new StreamReader(data1))
                    {
                        strResonse = reader.ReadToEnd();
                        // text contains response body
                    }
                    return strResonse;
                }
            }
            catch (Exception ex)
            {
                LastResponse = 500;
                return "ErrorWeb:" + ex.Message;
            }
            return null;
        }

        /// <summary>
        /// On success this returns the status name rather than the body and leaves LastResponse at
        /// 0. The error path matches HttpPostData.
        /// </summary>
        private string HttpPutData(string destinationUrl, byte[] putdata)
        {
            LastResponse = 0;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);
            request.ServerCertificateValidationCallback = ValidateServerCertificate;
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.ContentLength = putdata.Length;
            request.Method = "PUT";
            try
            {
                Stream mystream = request.GetRequestStream();
                mystream.Write(putdata, 0, putdata.Length);
                mystream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                return response.StatusCode.ToString();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    LastResponse = 500;
                    return "ErrorWeb:" + ex.Message;
                }
                LastResponse = (int)((HttpWebResponse)ex.Response).StatusCode;
                string strResonse = "No response";
                using (WebResponse response = ex.Response)
                {
                    using (Stream data1 = response.GetResponseStream())
                    using (var reader = new StreamReader(data1))
                    {
                        strResonse = reader.ReadToEnd();
                    }
                    return strResonse;
                }
            }
            catch (Exception ex)
            {
                LastResponse = 500;
                return "ErrorWeb:" + ex.Message;
            }
        }

        /// <summary>
        /// Any WebException is recorded as 400, even when the server sent another status, and its
        /// body is discarded. Other exceptions are recorded as 500. Both return "ErrorWeb:" text.
        /// </summary>
        private string HttpGet(string cUrl)
        {
            LastResponse = 0;
            string ret = "";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cUrl);
            req.ServerCertificateValidationCallback = ValidateServerCertificate;
            req.AutomaticDecompression = DecompressionMethods.GZip;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    LastResponse = (int)resp.StatusCode;
                    using (var data1 = resp.GetResponseStream())
                    using (var reader = new StreamReader(data1))
                    {
                        ret = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException e)
            {
                LastResponse = 400;
                ret = "ErrorWeb:" + e.Message;
            }
            catch (Exception e)
            {
                LastResponse = 500;
                ret = "ErrorWeb:" + e.Message;
            }
            return ret;
        }
    }
}
