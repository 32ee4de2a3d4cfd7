/*
 * Loads an XML report, validates it against an XSD schema, and builds an InitUpload request
 * document that describes an encrypted, split upload of the report. A Load method must run first.
 * It fills Document and FileName, and the overloads that take a Jpk also set the form code, system
 * code, schema version and certificate path that PrepareXmlDok writes later. Validation messages
 * gather in ValidateTab, and a status text goes into ValidateError. PrepareXmlDok zips the source,
 * splits the zip, AES-encrypts each part to a .cod file, hands each stored file to JpkSql.AddFile,
 * and lists the encrypted parts in FilesCoded for EraseCodedFiles to remove.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Schema;
using System.IO;
using System.Linq;
using Microsoft.Xades;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using Ionic.Zip;

namespace XadesXml
{
    class JpkDocument
    {
        /// <summary>
        /// Request document built by PrepareXmlDok. It stays null until then, so GetXmlDok returns
        /// an empty string and SaveXml builds it on first use.
        /// </summary>
        private XmlDocument oXml;

        private string FileName = "";
        /// <summary>
        /// Source report as loaded. The constructor turns on PreserveWhitespace, so GetXmlSource
        /// returns the text with its original whitespace.
        /// </summary>
        private XmlDocument Document = new XmlDocument();
        /// <summary>
        /// Namespace given to every element made by the CreateXml and CreateXmlNode helpers.
        /// </summary>
        private string cNameSpace = "http://e-dokumenty.mf.gov.pl";
        private string cCrtFile = "";
        private string JpkVersion = "01.02.01.20160617";
        private string FormCode = "", systemCode = "";
        private string schema = "1-1";
        /// <summary>
        /// Number of events counted by OnValidate during the last Validated call; it is reset to
        /// zero at the start of each validation.
        /// </summary>
        private int ValidateCount;
        /// <summary>
        /// Split limit passed to AesEncrypt.SplitFile when the zip is cut into parts.
        /// </summary>
        private int SplitSize = 63488000;

        /// <summary>
        /// Paths of the zip parts produced by the last PrepareXmlDok.
        /// </summary>
        private List<string> aFilesSplit;

        public string LoadMessage = "";

        public string ValidateError = "";

        /// <summary>
        /// Messages from every validation method. Only ValidateDetail clears it, so the other
        /// methods add to entries left by earlier runs.
        /// </summary>
        public List<string> ValidateTab = new List<string>();

        /// <summary>
        /// Encrypted parts in part order, filled by PrepareXmlDok and emptied by it and by
        /// EraseCodedFiles.
        /// </summary>
        public List<JpkCodedFile> FilesCoded = new List<JpkCodedFile>();

        public JpkDocument()
        {
            Document.PreserveWhitespace = true;
        }

        /// <summary>
        /// Reads the report from disk and copies the form definition from jpk. If the file is
        /// missing or parsing fails, it returns false and sets LoadMessage, and the definition
        /// fields keep their earlier values because they are assigned only after Document.Load
        /// succeeds.
        /// </summary>
        public bool LoadXml(string cFileName, Jpk jpk)
        {
            bool load = false;
            // FileName is kept even on failure, because hashing, zipping and ValidateDetail all
            // work from this path.
            FileName = cFileName;

            if (File.Exists(FileName))
            {
                try
                {
                    Document.Load(FileName);
                    FormCode = jpk.Def.Typ;
                    systemCode = jpk.Def.Kod;
                    schema = jpk.Def.Schema;
                    cCrtFile = jpk.Def.CrtFile;
                    string Tryb = jpk.Def.Tryb;
                    load = true;
                }
                catch (Exception ex)
                {
                    LoadMessage = "Bład : " + ex.Message;
                }
            }
            else
            {
                LoadMessage = "Brak pliku " + FileName;
            }
            return load;
        }

        /// <summary>
        /// Like the other overload, but it leaves the form code, system code, schema and
        /// certificate path unchanged, so PrepareXmlDok uses the defaults or the values from an
        /// earlier load.
        /// </summary>
        public bool LoadXml(string cFileName)
        {
            bool load = false;
            FileName = cFileName;

            if (File.Exists(FileName))
            {
                try
                {
                    Document.Load(FileName);
                    load = true;
                }
                catch (Exception ex)
                {
                    LoadMessage = "Bład : " + ex.Message;
                }
            }
            else
            {
                LoadMessage = "Brak pliku " + FileName;
            }
            return load;
        }

        /// <summary>
        /// Parses XML held in memory instead of reading cFileName. The name is still stored because
        /// PrepareXmlDok hashes, measures and zips the file at that path, and ValidateDetail
        /// reloads it.
        /// </summary>
        public bool Load(string cFileName, string cXml, Jpk jpk)
        {
            bool load = false;
            FileName = cFileName;

            try
            {
                Document.LoadXml(cXml);
                FormCode = jpk.Def.Typ;
                systemCode = jpk.Def.Kod;
                schema = jpk.Def.Schema;
                cCrtFile = jpk.Def.CrtFile;
                string Tryb = jpk.Def.Tryb;
                load = true;
            }
            catch (Exception ex)
            {
                LoadMessage = "Bład : " + ex.Message;
            }
            return load;
        }

        /// <summary>
        /// Validates a re-serialised copy of Document with LINQ to XML, so each message carries a
        /// line number. It returns true only when the schema file exists and no validation event
        /// fired.
        /// </summary>
        public bool ValidatedNew(string cPathXsd, string cNameSpace)
        {
            var validated = false;
            var lErr = false;
            ValidateError = "Brak walidacji";

            try
            {
                ValidateCount = 0;

                if (!String.IsNullOrEmpty(cPathXsd))
                {
                    if (File.Exists(cPathXsd))
                    {
                        // ServicePointManager is static, so this sets TLS 1.2 for every later
                        // connection in the process, including any download made while the schema
                        // loads.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        lErr = false;
                        var schemas = new XmlSchemaSet();
                        schemas.Add(null, cPathXsd);

                        var lSettings = LoadOptions.SetLineInfo;
                        StringBuilder cContent = new StringBuilder();
                        // Document is written out indented and then parsed again with line info,
                        // so the reported line numbers refer to this indented text and not to the
                        // file on disk.
                        var writer = XmlWriter.Create(cContent, new XmlWriterSettings { Indent = true });
                        Document.Save(writer);
                        writer.Close();

                        // A handler is supplied, so warnings also arrive here instead of being
                        // ignored, and any event of either severity fails the result.
                        XDocument.Parse(cContent.ToString(), lSettings).Validate(schemas, (o, e) =>
                        {
                            ValidateTab.Add("Linia : " + e.Exception.LineNumber.ToString() + " : " + e.Message);
                            lErr = true;
                        });

                        if (lErr)
                        {
                            ValidateError = "Wystąpiły błędy podczas walidacji pliku Xml";
                        }
                        else
                        {
                            ValidateError = "Brak błędów w pliku Xml";
                            validated = true;
                        }
                    }
                    else
                    {
                        ValidateError = "Brak pliku schematu walidacji : " + cPathXsd;
                    }
                }
                else
                {
                    ValidateError = "Brak definicji do schematu walidacji pliku Xml.";
                }
            }
            catch (Exception ex)
            {
                ValidateError = "Błąd walidacji : " + ex.Message;
            }
            return validated;
        }
        /// <summary>
        /// Validates Document in place against one schema read from cPathXsd. Messages from reading
        /// the schema go to ValidateTab through OnSchemaValidate but don't fail the result; only
        /// document events counted by OnValidate do.
        /// </summary>
        public bool Validated(string cPathXsd)
        {
            bool validated = false;
            ValidateError = "Brak walidacji";

            try
            {
                ValidateCount = 0;

                if (!String.IsNullOrEmpty(cPathXsd))
                {
                    if (File.Exists(cPathXsd))
                    {
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        XmlSchema schema;
                        using (FileStream oStream = new FileStream(cPathXsd, FileMode.Open))
                            schema = XmlSchema.Read(oStream, OnSchemaValidate);
                        Document.Schemas.Add(schema);

                        Document.Validate(OnValidate);
                        // When there are errors, the same schema runs again in ValidateDetail.
                        // That call clears the short messages and replaces them with line-numbered
                        // ones plus the XML around each fault.
                        if (ValidateCount > 0)
                        {
                            var schemas = new XmlSchemaSet();
                            schemas.Add(schema);

                            ValidateDetail(schemas);

                            ValidateError = "Wystąpiły błędy podczas walidacji pliku Xml";
                        }
                        else
                        {
                            ValidateError = "Brak błędów w pliku Xml";
                            validated = true;
                        }
                    }
                    else
                    {
                        ValidateError = "Brak pliku schematu walidacji : " + cPathXsd;
                    }
                }
                else
                {
                    ValidateError = "Brak definicji do schematu walidacji pliku Xml.";
                }
            }
            catch (Exception ex)
            {
                ValidateError = "Błąd walidacji : " + ex.Message;
            }
            return validated;
        }

        /// <summary>
        /// Counts every event regardless of severity, so a warning alone makes Validated return
        /// false.
        /// </summary>
        private void OnValidate(object sender, ValidationEventArgs e)
        {
            ValidateCount++;
            ValidateTab.Add((e.Severity == XmlSeverityType.Error ? "Błąd" : "Ostrzeżenie") + " : " + e.Message);
        }

        private void OnSchemaValidate(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            ValidateTab.Add(e.Message);
        }

        /// <summary>
        /// Reloads the report from FileName with line info, so line numbers match the file on disk.
        /// For each event it adds the message, then the XML for context: the element itself if it
        /// has child elements, or else its parent, provided the parent has at most 50 child
        /// elements.
        /// </summary>
        public void ValidateDetail(XmlSchemaSet schema)
        {
            try
            {
                XDocument doc = XDocument.Load(FileName, LoadOptions.PreserveWhitespace | LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);

                // Clears earlier messages, including those from Validated, so only this run's
                // detailed list remains.
                ValidateTab.Clear();

                doc.Validate(schema, (sender, args) =>
                {
                    // Z tej linii można odczytać dokładna pozycję w pliku sprawdzanym XmlSchemaValidationArgs
                    if (sender is IXmlLineInfo lineInfo && lineInfo.HasLineInfo())
                    {
                        ValidateTab.Add("Linia : " + lineInfo.LineNumber + " : " + args.Message);

                        if (sender is XObject xObject && sender is XElement xElement)
                        {
                            int count = xElement.Elements().ToList().Count;

                            if (count > 0)
                            {
                                int j = 0;
                                foreach (string cTekst in sender.ToString().Split((char)10))
                                {
                                    ValidateTab.Add("Linia : " + (lineInfo.LineNumber + j).ToString() + " : " + cTekst);
                                    j++;
                                }
                            }
                            else if (count == 0)
                            {
                                XElement oX = xObject.Parent;
                                if (oX != null)
                                {
                                    count = oX.Elements().ToList().Count;
                                    // The limit compares the parent's number of child elements
                                    // with 50; a larger parent gets a one-line note instead of its
                                    // text.
                                    if (count <= 50)
                                    {
                                        IXmlLineInfo oXInfo = oX;
                                        int j = 0;
                                        foreach (string cTekst in oX.ToString().Split((char)10))
                                        {
                                            ValidateTab.Add("Linia : " + (oXInfo.LineNumber + j).ToString() + " : " + cTekst);
                                            j++;
                                        }
                                    }
                                    else
                                    {
                                        ValidateTab.Add("Linia : " + lineInfo.LineNumber + " : Wielkośc węzła przekracza 50 wierszy.");
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions are recorded as two entries and not thrown again, so callers see them
                // only through ValidateTab.
                ValidateTab.Add("Błąd walidacji LINQ");
                ValidateTab.Add(ex.Message);
            }
        }

        public string GetXmlDok()
        {
            var ret = "";
            if (oXml != null)
            {
                ret = oXml.OuterXml;
            }
            return ret;
        }

        public string GetXmlSource()
        {
            return Document.OuterXml;
        }

        /// <summary>
        /// Builds the request only when none exists yet; later calls save the existing one
        /// unchanged.
        /// </summary>
        public void SaveXml(string cSavePath, JpkSql oSql)
        {
            if (oXml == null)
            {
                PrepareXmlDok(oSql);
            }
            oXml.Save(cSavePath);
        }

        /// <summary>
        /// Writes certificate and key details to the log through Soap.AddTxt without building a
        /// request. It repeats the key generation, RSA key wrapping and IV creation of
        /// PrepareXmlDok, and logs cryptographic failures apart from other errors.
        /// </summary>
        public void TestCrypt()
        {
            try
            {
                var oDok = new AesEncrypt();
                var cVector = oDok.RandomString(32);

                var cert = oDok.RSA_GertCert(cCrtFile);

                Soap.AddTxt("Cert (Issuer):" + cert.Issuer);
                Soap.AddTxt("Cert (Subject):" + cert.Subject);

                // The secret is masked in the log; only the RSA-encrypted form is written below.
                Soap.AddTxt("SecretKey: ***");
                var cSha = oDok.Get_Sha256_File(FileName);
                var cCode = oDok.RSA_EncryptString(cVector, cCrtFile, true);
                Soap.AddTxt("Code:" + cCode);

                oDok.CreateKey(cVector, 32);

                Soap.AddTxt("Vector IV:" + oDok.LastVector);

            }
            catch (CryptographicException ex)
            {
                Soap.AddTxt("crypterror:" + ex.Message);
                Soap.AddTxt("crypterror:" + ex.HelpLink);
                Soap.AddTxt("crypterror:" + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Soap.AddTxt("error:" + ex.Message);
                Soap.AddTxt("error:" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Builds the InitUpload request and the encrypted files in one pass: store the
        /// certificate, make a random 32-character key and write its RSA-encrypted form as
        /// EncryptionKey, hash the source with SHA-256, then zip, split and AES-encrypt each part
        /// to a .cod file whose size and MD5 go under FileSignatureList. It deletes the plain parts
        /// and the zip afterwards, so only the .cod files tracked in FilesCoded remain.
        /// </summary>
        public void PrepareXmlDok(JpkSql oSql)
        {
            oSql.AddFile("Crt", cCrtFile, File.ReadAllBytes(cCrtFile));

            oXml = new XmlDocument();
            oXml.PreserveWhitespace = true;

            XmlDeclaration xmldecl;
            xmldecl = oXml.CreateXmlDeclaration("1.0", "UTF-8", null);

            // The new document has no root yet, so root is null and InsertBefore appends the
            // declaration, which therefore comes before the InitUpload element appended next.
            XmlElement root = oXml.DocumentElement;
            oXml.InsertBefore(xmldecl, root);

            var oDok = new AesEncrypt();
            var cVector = oDok.RandomString(32);

            // When Soap.FixedEncryptionKey is set, a constant key replaces the random one.
            if (Soap.FixedEncryptionKey)
            {
                cVector = "QWERTYUIOPASDFGHJKLZXCVBNMqwerty";    // weryfikacja MF
            }

            // The hash and the ContentLength below describe the uncompressed source file, while
            // each FileSignature entry describes an encrypted part.
            var cSha = oDok.Get_Sha256_File(FileName);

            XmlElement oInit = oXml.CreateElement(string.Empty, "InitUpload", cNameSpace);
            oXml.AppendChild(oInit);

            oInit.AppendChild(CreateXml(oXml, "DocumentType", "JPK"));
            oInit.AppendChild(CreateXml(oXml, "Version", JpkVersion));

            XmlElement oEncryptionKey = CreateXml(oXml, "EncryptionKey", oDok.RSA_EncryptString(cVector, cCrtFile, true));
            oEncryptionKey.SetAttribute("algorithm", "RSA");
            oEncryptionKey.SetAttribute("mode", "ECB");
            oEncryptionKey.SetAttribute("padding", "PKCS#1");
            oEncryptionKey.SetAttribute("encoding", "Base64");

            oInit.AppendChild(oEncryptionKey);

            var oList = CreateXmlNode(oXml, "DocumentList");
            oInit.AppendChild(oList);

            var oDocument = CreateXmlNode(oXml, "Document");
            oList.AppendChild(oDocument);

            List<XmlAttr> aAtt = new List<XmlAttr>();

            aAtt.Add(new XmlAttr() { Name = "systemCode", Value = systemCode });
            aAtt.Add(new XmlAttr() { Name = "schemaVersion", Value = schema });

            oDocument.AppendChild(CreateXml(oXml, "FormCode", FormCode, aAtt));

            FileInfo oFI = new FileInfo(FileName);
            oDocument.AppendChild(CreateXml(oXml, "FileName", oFI.Name));
            oDocument.AppendChild(CreateXml(oXml, "ContentLength", oFI.Length.ToString()));

            aAtt.Clear();
            aAtt.Add(new XmlAttr() { Name = "algorithm", Value = "SHA-256" });
            aAtt.Add(new XmlAttr() { Name = "encoding", Value = "Base64" });

            oDocument.AppendChild(CreateXml(oXml, "HashValue", cSha, aAtt));

            var cZipFile = oFI.FullName + ".zip";

            // An earlier zip at the same path is removed first, so the archive holds only the
            // current source file.
            if (File.Exists(cZipFile))
            {
                File.Delete(cZipFile);
            }

            using (var zip = new ZipFile(cZipFile))
            {
                // An empty directory path places the file at the archive root.
                zip.AddFile(FileName, "");
                zip.Save();
                oSql.AddFile("Zip", cZipFile, File.ReadAllBytes(cZipFile));
            }

            // filesNumber below is the number of parts returned here.
            aFilesSplit = oDok.SplitFile(cZipFile, SplitSize);

            FilesCoded.Clear();

            aAtt.Clear();
            aAtt.Add(new XmlAttr() { Name = "filesNumber", Value = aFilesSplit.Count.ToString() });
            var oSignList = CreateXml(oXml, "FileSignatureList", "", aAtt);
            oDocument.AppendChild(oSignList);

            var oPack = CreateXmlNode(oXml, "Packaging");
            oSignList.AppendChild(oPack);

            aAtt.Clear();
            aAtt.Add(new XmlAttr() { Name = "type", Value = "split" });
            aAtt.Add(new XmlAttr() { Name = "mode", Value = "zip" });
            oPack.AppendChild(CreateXml(oXml, "SplitZip", "", aAtt));

            var oCrypt = CreateXmlNode(oXml, "Encryption");
            oSignList.AppendChild(oCrypt);

            aAtt.Clear();
            aAtt.Add(new XmlAttr() { Name = "size", Value = "256" });
            aAtt.Add(new XmlAttr() { Name = "block", Value = "16" });
            aAtt.Add(new XmlAttr() { Name = "mode", Value = "CBC" });
            aAtt.Add(new XmlAttr() { Name = "padding", Value = "PKCS#7" });
            var oAES = CreateXml(oXml, "AES", "", aAtt);
            oCrypt.AppendChild(oAES);

            aAtt.Clear();
            aAtt.Add(new XmlAttr() { Name = "bytes", Value = "16" });
            aAtt.Add(new XmlAttr() { Name = "encoding", Value = "Base64" });

            // CreateKey runs before LastVector is read for the IV element and before the parts are
            // encrypted in the loop below.
            oDok.CreateKey(cVector, 32);
            oAES.AppendChild(CreateXml(oXml, "IV", oDok.LastVector, aAtt));

            for (int i = 0; i < aFilesSplit.Count; i++)
            {
                var file = aFilesSplit[i];
                var oInfo = new FileInfo(file);

                var aFile = File.ReadAllBytes(file);

                oSql.AddFile("Split", file, aFile);

                var aBytes = oDok.AES_Encrypt(aFile);

                oSql.AddFile("Coded", file + ".cod", aBytes);

                File.WriteAllBytes(file + ".cod", aBytes);

                FilesCoded.Add(new JpkCodedFile() { Name = file, FilePath = file + ".cod", ShortName = oInfo.Name });

                var oFile = CreateXmlNode(oXml, "FileSignature");
                oSignList.AppendChild(oFile);

                // OrdinalNumber counts from 1, so the part at i = 2 is numbered 3.
                oFile.AppendChild(CreateXml(oXml, "OrdinalNumber", (i + 1).ToString()));
                oFile.AppendChild(CreateXml(oXml, "FileName", oInfo.Name));
                // ContentLength and the MD5 hash describe the encrypted bytes, not the plain part;
                // the MD5 is read back from the .cod file just written.
                oFile.AppendChild(CreateXml(oXml, "ContentLength", aBytes.Length.ToString()));
                aAtt.Clear();
                aAtt.Add(new XmlAttr() { Name = "algorithm", Value = "MD5" });
                aAtt.Add(new XmlAttr() { Name = "encoding", Value = "Base64" });
                var aByteMd5 = oDok.GetMd5(file + ".cod");
                oFile.AppendChild(CreateXml(oXml, "HashValue", Convert.ToBase64String(aByteMd5), aAtt));

                // Only the plain part is removed here; the .cod file stays until EraseCodedFiles.
                File.Delete(file);
            }
            if (File.Exists(cZipFile))
            {
                File.Delete(cZipFile);
            }
            Soap.AddTxt("Dokument zapisany");

        }

        /// <summary>
        /// PrepareXmlDok has already deleted these parts, and File.Delete does not throw for a
        /// missing file, so in that case this call mainly empties the list.
        /// </summary>
        public void EraseSplitFiles()
        {
            for (int i = 0; i < aFilesSplit.Count; i++)
            {
                File.Delete(aFilesSplit[i]);
            }
            aFilesSplit.Clear();
        }

        /// <summary>
        /// Deletes every encrypted part on disk and empties FilesCoded.
        /// </summary>
        public void EraseCodedFiles()
        {
            for (int i = 0; i < FilesCoded.Count; i++)
            {
                File.Delete(FilesCoded[i].FilePath);
            }
            FilesCoded.Clear();
        }

        #region Komendy

        /// <summary>
        /// Creates the element in cNameSpace with no prefix and sets each attribute without a
        /// namespace, in list order.
        /// </summary>
        private XmlElement CreateXml(XmlDocument oDok, string cTagName, string cContent, List<XmlAttr> aAttr)
        {
            XmlElement aTag;
            aTag = oDok.CreateElement(cTagName, cNameSpace);
            aTag.InnerText = cContent;
            foreach (var aX in aAttr)
            {
                aTag.SetAttribute(aX.Name, aX.Value);
            }

            return aTag;
        }

        private XmlElement CreateXml(XmlDocument oDok, string cTagName, string cContent)
        {
            var aTag = oDok.CreateElement(cTagName, cNameSpace);
            aTag.InnerText = cContent;
            return aTag;
        }

        private XmlNode CreateXmlNode(XmlDocument oDok, string cTagName)
        {
            var aTag = oDok.CreateElement(cTagName, cNameSpace);
            return aTag;
        }

        #endregion
    }



    /// <summary>
    /// One encrypted part: Name is the plain part's path, FilePath the .cod path, and ShortName the
    /// plain part's file name without its folder. Found starts false.
    /// </summary>
    public class JpkCodedFile
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string FilePath { get; set; }
        public bool Found { get; set; }

        public JpkCodedFile()
        {
            Found = false;
        }
    }

    /// <summary>
    /// Name and value pair that CreateXml sets as an attribute.
    /// </summary>
    class XmlAttr
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

}
