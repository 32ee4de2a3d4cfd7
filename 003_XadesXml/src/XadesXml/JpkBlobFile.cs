/*
 * Describes one packed and encrypted file to upload as a blob: its storage location, request URL,
 * method, headers and upload outcome. GetBlobHeader looks up a header case-insensitively.
 * SetSendResponse interprets the upload reply, setting Send or Error on this object and copying a
 * message onto the matching coded entry of a shared JpkSqlFile list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace XadesXml
{
    // Klasa do przechowywania informacji na temat plików
    // Pliki zaszyfrowane i spakowane - wysyłamy - dotyczy 4.30 
    public class JpkBlobFile
    {
        public string Storage { get; set; }
        public string ContainerName { get; set; }
        public string BlobName { get; set; }
        public string FileName { get; set; }
        public string ContentLength { get; set; }
        public string Url { get; set; }
        public string Method { get; set; }
        public bool OkFile { get; set; }
        public string FilePath { get; set; }
        public List<JpkBlobHeader> Header { get; set; }
        public bool Send { get; set; }
        public string Error { get; set; }
        // Inicjalizacja klasy
        public JpkBlobFile()
        {
            Storage = "";
            ContainerName = "";
            BlobName = "";
            FileName = "";
            ContentLength = "";
            Url = "";
            Method = "";
            OkFile = false;
            FilePath = "";
            Header = new List<JpkBlobHeader>();
            Send = false;
            Error = "";
        }
        // Typ zawartości - na razie na sztywno
        public string GetContentType()
        {
            return "application/octet-stream";
        }
        //.................................................................
        // Odczyt nagłówków
        public string GetBlobHeader(string cName)
        {
            string cValue = "";
            // Keys are matched case-insensitively through ToUpper. A missing header yields an
            // empty string, while two headers whose keys differ only in case make SingleOrDefault
            // throw.
            JpkBlobHeader h = Header.SingleOrDefault(p => p.Key.ToUpper() == cName.ToUpper());
            if (h != null)
            {
                cValue = h.Value;
            }
            return cValue;
        }
        //.............................................................
        // Obsługa odpowiedzi
        public void SetSendResponse(string cResponse, List<JpkSqlFile> sqlfiles, int nWebCode, bool lAzure)
        {
            // An empty reply counts as success only with status 200 or 201; any other code returns
            // with Send and Error unchanged.
            if (string.IsNullOrEmpty(cResponse))
            {
                if (nWebCode == 200 || nWebCode == 201)
                {
                    Send = true;
                    return;
                }
            }
            else
            {
                if (lAzure)
                {
                    // For Azure the raw reply text is stored as the message of the coded entry
                    // whose FileName equals FilePath, and Send and Error are not touched.
                    JpkSqlFile jpk = sqlfiles.SingleOrDefault(p => p.Typ == "Coded" && p.FileName == FilePath);
                    if (jpk != null)
                    {
                        jpk.Message = cResponse;
                    }
                    return;
                }
                else
                {
                    try
                    {
                        XmlDocument xXml = new XmlDocument();
                        xXml.LoadXml(cResponse);
                        // The absolute path /Error selects the document element only when it is
                        // named Error, so any other XML root counts as success.
                        XmlNodeList xElement = xXml.DocumentElement.SelectNodes("/Error");
                        if (xElement.Count > 0)
                        {
                            Error = "UnKnown error";
                            // error zwrócony z ADD BLOB
                            XmlNode e1 = xElement[0].SelectSingleNode("Message");
                            if (e1 != null)
                            {
                                Error = e1.InnerText;
                            }
                        }
                        else
                        {
                            Send = true;
                        }
                        // The coded entry receives Error. On failure this holds the reply's
                        // message. On success it holds the current Error value, which is empty
                        // unless set earlier.
                        JpkSqlFile jpk = sqlfiles.SingleOrDefault(p => p.Typ == "Coded" && p.FileName == FilePath);
                        if (jpk != null)
                        {
                            jpk.Message = Error;
                        }
                    }
                    catch (Exception me)
                    {
                        // A reply that is not well-formed XML lands here: Error gets the exception
                        // message, Send is left unchanged and the coded entry is not updated.
                        Error = me.Message;
                        JpkLog.SaveLog("Error response:" + me.Message);
                        JpkLog.SaveLog("Error response:" + me.StackTrace);
                    }
                }
            }
        }
    }
}
