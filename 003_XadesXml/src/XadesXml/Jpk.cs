/*
 * Sends a document to a remote storage API and tracks the reply. Load reads the XML to send,
 * either from the database through JpkSql or from a file. SendInit posts the signed XML and
 * LoadResponse parses the reply into Response: a reference number plus a list of blob targets,
 * each with its own headers. PutBlobFile then uploads files to those targets, SendFinish posts the
 * blob names under the reference, and GetStatus polls the result. okResponse carries the parse
 * result from SendInit to SendOkStatus and OkStatus, so SendInit must run first. LastResponse
 * holds the HTTP status of the latest web call and is read through WebResponse.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;

using Microsoft.Xades;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using Newtonsoft.Json;
using System.Security.Policy;
using Newtonsoft.Json.Linq;

namespace XadesXml
{
    class Jpk
    {
        /// <summary>
        /// Parsed from the definition file in the constructor. Host, WorkingDir, FileXml, Sql and
        /// UpdateId drive every later step.
        /// </summary>
        public JpkDef Def;
        private String FileDef = "";
        /// <summary>
        /// Set to true only when LoadResponse parses a success reply without an exception. Both
        /// SendInit overloads reset it to false before parsing, so it always reflects the latest
        /// init reply.
        /// </summary>
        private Boolean okResponse = false;
        /// <summary>
        /// Filled by Load. Its FilesCoded list is handed to Response.FindFiles once the init reply
        /// is accepted.
        /// </summary>
        public JpkDocument Dokument = new JpkDocument();
        /// <summary>
        /// Holds the InnerXml of the document most recently posted by either SendInit overload.
        /// </summary>
        public String SignedXml = "";

        /// <summary>
        /// Filled by LoadResponse and GetStatus. Only the XML reply branch clears it, so the JSON
        /// branches add blobs to whatever list is already there.
        /// </summary>
        public JpkResponse Response = new JpkResponse();
        /// <summary>
        /// Created only when a definition file name is given; otherwise it stays null while Load's
        /// database path and SendInit still call it.
        /// </summary>
        public JpkSql Sql;
        /// <summary>
        /// Initialised to false and not changed in this class. JpkDef replaces Host and CrtFile
        /// when it is true.
        /// </summary>
        private Boolean lTest = false;
        /// <summary>
        /// Set to true when either document loader succeeds and never set back to false.
        /// </summary>
        public Boolean Ready = false;
        /// <summary>
        /// Status code of the latest HTTP call: 0 while a call is under way, the server status when
        /// one arrives, and 500 (or 400 in HttpGet) when the call fails without one.
        /// </summary>
        private int LastResponse = 0;

        /// <summary>
        /// Def is always built, with default values if the name is empty, but Sql exists only for a
        /// non-empty name.
        /// </summary>
        public Jpk(String cFile)
        {
            FileDef = cFile;
            Def = new JpkDef(FileDef, lTest);
            if (!String.IsNullOrEmpty(FileDef))
            {
                Sql = new JpkSql(Def.Sql, Def.WorkingDir);
            }
        }

        public void Load()
        {
            // Uses the non-short-circuit &, so both sides are evaluated. The database path is
            // taken only when both UpdateId and the connection string are non-empty.
            if ((!String.IsNullOrEmpty(Def.UpdateId))&(!String.IsNullOrEmpty(Def.Sql)))
            {
                String cXml = Sql.GetFileXml(Def.UpdateId,Def.FileXml);
                // FileXml is rewritten from a bare name to WorkingDir plus that name by plain
                // concatenation, so WorkingDir needs its trailing separator. For example,
                // "C:\\w\\" and "a.xml" give "C:\\w\\a.xml".
                Def.FileXml = Def.WorkingDir + Def.FileXml;
                // The fetched XML is written to disk before Dokument.Load runs, and the same text
                // is also passed to it.
                File.WriteAllText(Def.FileXml, cXml);
                if (Dokument.Load(Def.FileXml, cXml, this))
                {
                    Ready = true;
                }

            } else
            {
                if (Dokument.LoadXml(Def.FileXml, this))
                {
                    Ready = true;
                }
            }
        }


        /// <summary>
        /// Picks a parser by searching the text. The XML branch runs when the schema-instance
        /// namespace occurs; otherwise the JSON success branch runs when "ReferenceNumber" occurs;
        /// anything else is parsed as a JSON error object. Because the test is &gt; 0, a match at
        /// position 0 does not count.
        /// </summary>
        private void LoadResponse(String cXml)
        {
            if (cXml.IndexOf("http://www.w3.org/2001/XMLSchema-instance")>0)
            {
                try
                {
                    XmlDocument dd = new XmlDocument();
                    dd.LoadXml(cXml);
                    Response.Clear();

                    // Only a root element named InitUploadResponse is read. Any other root yields
                    // no data, yet okResponse still becomes true.
                    foreach (XmlNode n in dd.SelectNodes("/InitUploadResponse"))
                    {
                        foreach (XmlNode c in n.ChildNodes)
                        {
                            if (c.Name == "ReferenceNumber")
                            {
                                Response.ReferenceNumber = c.InnerText;
                            }
                            else if (c.Name == "TimeoutInSec")
                            {
                                Response.TimeoutInSec = c.InnerText;
                            }
                            else if (c.Name == "RequestToUploadFileList")
                            {
                                // Each child of RequestToUploadFileList becomes one JpkBlobFile,
                                // whatever its element name. Fields with no matching child keep
                                // their defaults.
                                foreach (XmlNode r in c.ChildNodes)
                                {
                                    JpkBlobFile oBlobFile = new JpkBlobFile();
                                    foreach (XmlNode d in r)
                                    {
                                        if (d.Name == "BlobName")
                                        {
                                            oBlobFile.BlobName = d.InnerText;

                                        }
                                        else if (d.Name == "ContainerName")
                                        {
                                            oBlobFile.ContainerName = d.InnerText;
                                        }
                                        else if (d.Name == "Storage")
                                        {
                                            oBlobFile.Storage = d.InnerText;
                                        }
                                        else if (d.Name == "FileName")
                                        {
                                            oBlobFile.FileName = d.InnerText;
                                        }
                                        else if (d.Name == "ContentLength")
                                        {
                                            oBlobFile.ContentLength = d.InnerText;
                                        }
                                        else if (d.Name == "Url")
                                        {
                                            oBlobFile.Url = d.InnerText;
                                        }
                                        else if (d.Name == "Method")
                                        {
                                            oBlobFile.Method = d.InnerText;
                                        }
                                        else if (d.Name == "HeaderList")
                                        {
                                            // Each HeaderList child becomes one header built from
                                            // its Key and Value children.
                                            foreach (XmlNode g in d.ChildNodes)
                                            {
                                                JpkBlobHeader oBlobHeader = new JpkBlobHeader();
                                                foreach (XmlNode h in g)
                                                {
                                                    if (h.Name == "Key")
                                                    {
                                                        oBlobHeader.Key = h.InnerText;

                                                    }
                                                    else if (h.Name == "Value")
                                                    {
                                                        oBlobHeader.Value = h.InnerText;

                                                    }
                                                }
                                                oBlobFile.Header.Add(oBlobHeader);
                                            }
                                        }

                                    }
                                    Response.Blob.Add(oBlobFile);
                                }
                            }

                        }
                    }
                    okResponse = true;
                } catch (Exception cErr)
                {
                    // WriteAllText overwrites ErrorLog.Txt, so only the latest failure is kept,
                    // together with the raw reply and the stack trace.
                    String cLog = "Error response:\n\r";
                    cLog += cErr.Message + "\n\r";
                    cLog += cXml + "\n\r\n\r" + cErr.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", cLog);
                }
            } else if (cXml.IndexOf("ReferenceNumber") > 0)
            {
                try
                {
                    // JObject.GetValue returns null for a missing key, so ToString then throws.
                    // That jumps to the catch below and okResponse stays false.
                    JObject rp = JObject.Parse(cXml);
                    Response.ReferenceNumber = rp.GetValue("ReferenceNumber").ToString();
                    Response.TimeoutInSec = rp.GetValue("TimeoutInSec").ToString();

                    // A missing list gives null here, and the Count access then throws into the
                    // same catch.
                    JArray jBlob = (JArray)rp.GetValue("RequestToUploadFileList");

                    for (int i = 0; i < jBlob.Count; i++)
                    {
                        JObject jBlobItem = (JObject)jBlob[i];
                        JpkBlobFile oBlobFile = new JpkBlobFile();
                        oBlobFile.BlobName = jBlobItem.GetValue("BlobName").ToString();
                        oBlobFile.FileName = jBlobItem.GetValue("FileName").ToString();
                        oBlobFile.Url = jBlobItem.GetValue("Url").ToString();
                        oBlobFile.Method = jBlobItem.GetValue("Method").ToString();
                        // JSON replies carry no container or storage, so both are set to empty
                        // strings. ContentLength is left unset.
                        oBlobFile.ContainerName = "";
                        oBlobFile.Storage = "";

                        JArray jHeader = (JArray)jBlobItem.GetValue("HeaderList");
                        for (int ih = 0; ih < jHeader.Count; ih++)
                        {
                            JObject jHeaderItem = (JObject)jHeader[ih];
                            JpkBlobHeader oBlobHeader = new JpkBlobHeader();
                            oBlobHeader.Key = jHeaderItem.GetValue("Key").ToString();
                            oBlobHeader.Value = jHeaderItem.GetValue("Value").ToString();
                            if (JpkLog.Headers)
                            {
                                JpkLog.SaveLog("get:" + oBlobHeader.Key + " -> " + oBlobHeader.Value + ".");
                            }
                            oBlobFile.Header.Add(oBlobHeader);
                        }

                         Response.Blob.Add(oBlobFile);
                    }

                    okResponse = true;
                }
                catch (Exception cErr)
                {
                    String cLog = "Error JSON response:\n\r";
                    cLog += cErr.Message + "\n\r";
                    cLog += cXml + "\n\r\n\r" + cErr.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", cLog);
                }

            }
            else
            {
                // This branch also receives the "ErrorWeb:" text from HttpPostData. That text is
                // not JSON, so parsing fails and is logged. In every case okResponse stays false.
                try
                {
                    JObject rp = JObject.Parse(cXml);
                    Response.Message = rp.GetValue("Message").ToString();
                    Response.Code = rp.GetValue("Code").ToString();
                    // The error's RequestId is stored in the ReferenceNumber field.
                    Response.ReferenceNumber = rp.GetValue("RequestId").ToString();
                    Response.IsErr = true;

                }
                catch (Exception cErr)
                {
                    String cLog = "Error JSON error response:\n\r";
                    cLog += cErr.Message + "\n\r";
                    cLog += cXml + "\n\r\n\r" + cErr.StackTrace;
                    File.WriteAllText(Def.WorkingDir + "ErrorLog.Txt", cLog);
                }
            }
        }

        /// <summary>
        /// On success, passes the loaded document's file list to Response.FindFiles. On failure,
        /// saves the given document as ErrorSend.Xml in the process's current directory, not
        /// WorkingDir, and ignores any save error.
        /// </summary>
        public Boolean SendOkStatus(XmlDocument oDocument)
        {
            if (okResponse)
            {
                Response.FindFiles(Dokument.FilesCoded);
            } else
            {
                try
                {
                    oDocument.Save("ErrorSend.Xml");
                } catch
                {

                }
            }
            return okResponse;
        }

        public Boolean OkStatus()
        {
            return okResponse;
        }

        /// <summary>
        /// Loads and posts a file. Unlike the XmlDocument overload, it always appends the
        /// validation query flag.
        /// </summary>
        public String SendInit(String cFileName)
        {
            String cTestEnvironment = "/api/Storage/InitUploadSigned";
            String cUri = "";
            String cTest = "enableValidateQualifiedSignature=true";
            cTestEnvironment += "?" + cTest;
            var doc = new XmlDocument();
            // Whitespace is preserved so that the signed content is posted with its whitespace
            // unchanged.
            doc.PreserveWhitespace = true;
            doc.Load(cFileName);
            SignedXml = doc.InnerXml;
            cUri = HttpPostData(Def.Host + cTestEnvironment, doc.InnerXml, PostFormat.Xml);
            // The raw reply is saved as InitUpload.Xml in WorkingDir, overwriting the previous
            // one.
            File.WriteAllText(Def.WorkingDir + "InitUpload.Xml", cUri);
            // Reset before parsing so that a success from an earlier call cannot carry over if
            // this reply fails.
            okResponse = false;
            Sql.AddFile("Init", "InitUpload.Xml", cUri);
            LoadResponse(cUri);

            return cUri;
        }

        /// <summary>
        /// Posts an already built document. The query flag is added only when Soap.SendTestSigned
        /// is set.
        /// </summary>
        public String SendInit(XmlDocument oDocument)
        {
            String cTestEnvironment = "/api/Storage/InitUploadSigned";
            String cUri = "";

            String cTest = "enableValidateQualifiedSignature=true";
            if (Soap.SendTestSigned)
            {
                cTestEnvironment += "?" + cTest;
            }
            SignedXml = oDocument.InnerXml;
            cUri = HttpPostData(Def.Host + cTestEnvironment, oDocument.InnerXml, PostFormat.Xml);
            okResponse = false;
            if (Soap.SaveInitRetXml)
            {
                try
                {
                    // The "N" format gives 32 hex digits without hyphens, so each saved reply gets
                    // its own file. Write errors are ignored.
                    File.WriteAllText(Def.WorkingDir + "InitRet_" + Guid.NewGuid().ToString("N") + ".Xml", cUri);
                } catch
                {

                }
            }
            Sql.AddFile("Init", "InitUpload.Xml", cUri);
            LoadResponse(cUri);
            Soap.AddTxt("Dokument wysłany");
            return cUri;
        }

        /// <summary>
        /// Sends a GET to Host + "/api/Storage/Status/" + reference and reads Code, Description,
        /// Details and Timestamp from the JSON. Any failure, including "ErrorWeb:" text or a
        /// missing key, sets Code "800" with the error text instead. The raw reply is returned
        /// either way.
        /// </summary>
        public String GetStatus(String cReference)
        {
            String cUri = "/api/Storage/Status/";
            String cRetStatus = "";
            try
            {
                cRetStatus = HttpGet(Def.Host + cUri + cReference);
                JObject rp = JObject.Parse(cRetStatus);
                Response.Code = rp.GetValue("Code").ToString();
                Response.Description = rp.GetValue("Description").ToString();
                Response.Details = rp.GetValue("Details").ToString();
                Response.TimeStamp = rp.GetValue("Timestamp").ToString();
                // Upo is read only when Code is "200". IsUpo is not cleared for other codes.
                if (Response.Code == "200")
                {
                    Response.IsUpo = true;
                    Response.Upo = rp.GetValue("Upo").ToString();
                }

                // Response is true whenever a code was read, success or not.
                Response.Response = (!String.IsNullOrEmpty(Response.Code));
            }
            catch (Exception cErr)
            {
                Soap.AddTxt("Błąd pobierania statusu");
                Response.Code = "800";
                Response.Description = "Błąd przetwarzania odpowiedzi :" + cErr.Message;
                Response.Details = cErr.StackTrace;
                Response.TimeStamp = DateTime.Now.ToString();
                Response.Response = true;
            }


            return cRetStatus;
        }

        /// <summary>
        /// Builds, for example, {"ReferenceNumber":"R1","AzureBlobNameList":["b1","b2"]} from two
        /// blobs, in list order. Returns the raw reply without parsing it.
        /// </summary>
        public String SendFinish(String cReference, List<JpkBlobFile> aBlob)
        {
            String cTestEnvironment = "/api/Storage/FinishUpload";
            JObject oFinish = new JObject();
            oFinish.Add("ReferenceNumber", cReference);
            JArray jBlobList = new JArray();
            foreach (JpkBlobFile b in aBlob)
            {
                jBlobList.Add(b.BlobName);
            }

            oFinish.Add("AzureBlobNameList", jBlobList);

            return (HttpPostData(Def.Host + cTestEnvironment, oFinish.ToString(), PostFormat.Json));
        }

        public String PutBlob(JpkBlobFile oBlob)
        {
            return "";
        }

        public enum BlobSendMode { Standard = 0, AzureObject = 1 }
        
        /// <summary>
        /// Standard mode uses HttpWebRequest through PutBlobFileWeb. AzureObject mode uploads with
        /// the storage client library and returns "201" on success, "ErrorWeb:" plus the message on
        /// failure.
        /// </summary>
        public String PutBlobFile(JpkBlobFile oBlob, BlobSendMode mode)
        {
            String cRetPost = "";
            if (mode == BlobSendMode.Standard)
            {
                cRetPost = PutBlobFileWeb(oBlob);
            } else
            {
                String cUrl = oBlob.Url;
                String cToken = "";
                // Split breaks the URL at every '?'. The first part is the blob URI and the second
                // is the token; for example "x/y?a=1&b=2" gives "x/y" and "a=1&b=2". A URL without
                // '?' keeps an empty token.
                String[] url = cUrl.Split('?');
                if (url.Length>1)
                {
                    cUrl = url[0];
                    cToken = url[1];
                }
                cRetPost = "300";

                try
                {
                    // StorageCredentials built from a single string takes it as a shared access
                    // signature token.
                    CloudBlockBlob cb = new CloudBlockBlob(new Uri(cUrl), new StorageCredentials(cToken));
                    // FileMode.Open throws if FilePath does not exist; that is caught below. A
                    // successful upload here leaves LastResponse unchanged.
                    using (FileStream fs = new FileStream(oBlob.FilePath, FileMode.Open))
                    {
                        cb.UploadFromStream(fs);
                        cRetPost = "201";
                    }


                } catch (Exception cErr)
                {
                    LastResponse = 500;
                    if (JpkLog.Headers)
                    {
                        JpkLog.SaveLog("Error ret:" + cErr.Message);
                    }
                    return "ErrorWeb:" + cErr.Message;
                }
            }
            return cRetPost;
        }


        
        /// <summary>
        /// Sends the whole file, read into memory, using the method and headers from the init
        /// reply. Only a 200 reply returns its body. Another success status such as 201 reaches the
        /// final null, and an HTTP error returns the error body without a prefix, so WebResponse is
        /// the reliable outcome.
        /// </summary>
        public String PutBlobFileWeb(JpkBlobFile oBlob)
        {
            LastResponse = 0;
            Soap.IgnoreBadCertificates();
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(oBlob.Url);
            Byte[] byteArray = File.ReadAllBytes(oBlob.FilePath);
            request.ContentType = oBlob.GetContentType();
            request.ContentLength = byteArray.Length;
            request.Method = oBlob.Method;
            // The header list actually sent comes from BlobHeader built from the reply headers and
            // the blob, not directly from oBlob.Header.
            BlobHeader oBlobHeaderInr = new BlobHeader(oBlob.Header, oBlob);
            foreach (JpkBlobHeader h in oBlobHeaderInr.GetHeader())
            {
                try
                {
                    // Headers.Add throws for restricted headers, which must be set through
                    // properties such as ContentLength. Such a header is logged and skipped
                    // instead of aborting the upload.
                    request.Headers.Add(h.Key, h.Value);
                } catch (Exception cErr)
                {
                    JpkLog.SaveLog("Error header:" + cErr.Message);
                }
            }
            if (JpkLog.Headers)
            {
                foreach (String cKey in request.Headers.AllKeys)
                {
                    JpkLog.SaveLog("set:" + cKey + " -> " + request.Headers.Get(cKey) + ".");
                }
            }
            try
            {
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                LastResponse = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    String cReturn = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    if (JpkLog.Headers)
                    {
                        JpkLog.SaveLog("Standard ret:" + cReturn);
                    }
                    return cReturn;
                }

            }
            catch (WebException ex)
            {
                // No response object means no HTTP reply arrived, for example when the connection
                // failed, so 500 is recorded.
                if (ex.Response == null)
                {
                    LastResponse = 500;
                    return "ErrorWeb:" + ex.Message;
                }
                // GetResponse throws for 4xx and 5xx statuses. The real status is kept and the
                // body is read as the result.
                LastResponse = (int)((HttpWebResponse)ex.Response).StatusCode;
                using (WebResponse response = ex.Response)
                {
                    String cErrorMsg = "No response";
                    HttpWebResponse ResponseError = (HttpWebResponse)response;
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        cErrorMsg = reader.ReadToEnd();
                    }
                    if (JpkLog.Headers)
                    {
                        JpkLog.SaveLog("WebErr ret:" + cErrorMsg);
                    }
                    return cErrorMsg;
                }
            } catch (Exception cErr)
            {
                LastResponse = 500;
                if (JpkLog.Headers)
                {
                    JpkLog.SaveLog("Error ret:" + cErr.Message);
                }

                return "ErrorWeb:" + cErr.Message;
            }

            return null;
        }

        /// <summary>
        /// Status of the latest web call made through this instance; see LastResponse for the
        /// special values.
        /// </summary>
        public int WebResponse
        {
            get
            {
                return LastResponse;
            }
        }
        /// <summary>
        /// Posts UTF-8 text as XML or JSON. Unlike PutBlobFileWeb, LastResponse is set only for a
        /// 200 reply; another success status leaves it 0 and returns null.
        /// </summary>
        private String HttpPostData(String destinationUrl, String requestData,PostFormat format)
        {
            Soap.IgnoreBadCertificates();
            LastResponse = 0;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);
            byte[] byteArray = Encoding.UTF8.GetBytes(requestData);
            if (format == PostFormat.Xml)
            {
                request.ContentType = "text/xml; encoding='utf-8'";
            } else
            {
                request.ContentType = "application/json; encoding='utf-8'";
            }

            // The length is in UTF-8 bytes, not characters; a two-character string containing "ł"
            // is 3 bytes.
            request.ContentLength = byteArray.Length;
            request.Method = "POST";
            try
            {
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    LastResponse = (int)response.StatusCode;
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

            }
            catch (WebException ex)
            {
                // With no HTTP reply, the result is "ErrorWeb:" plus the message, which
                // LoadResponse then sends to its error branch.
                if (ex.Response == null)
                {
                    LastResponse = 500;
                    return "ErrorWeb:" + ex.Message;
                }
                LastResponse = (int)((HttpWebResponse)ex.Response).StatusCode;

                using (WebResponse response = ex.Response)
                {
                    String cErrorMsg = "No response";
                    HttpWebResponse ResponseError = (HttpWebResponse)response;
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        cErrorMsg = reader.ReadToEnd();
                    }

                    return cErrorMsg;
                }
            } catch (Exception cErr)
            {
                LastResponse = 500;
                return "ErrorWeb:" + cErr.Message;
            }

            return null;
        }

        /// <summary>
        /// Accepts gzip-compressed replies. Any WebException, including an HTTP error status,
        /// records 400 and discards the body, so callers see only "ErrorWeb:" plus the message.
        /// </summary>
        private String HttpGet(String cUrl)
        {
            Soap.IgnoreBadCertificates();
            LastResponse = 0;
            String cRet = "";
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(cUrl);
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    LastResponse = (int)httpWebResponse.StatusCode;
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            cRet = streamReader.ReadToEnd();
                        }
                    }
                }
            } catch (WebException webExp)
            {
                LastResponse = 400;
                cRet = "ErrorWeb:" + webExp.Message;
            } catch (Exception cErr)
            {
                LastResponse = 500;
                cRet = "ErrorWeb:" + cErr.Message;
            }

            return cRet;
        }

        /// <summary>
        /// Selects the Content-Type that HttpPostData sends.
        /// </summary>
        enum PostFormat { Xml = 0, Json = 1 }
    }
}
