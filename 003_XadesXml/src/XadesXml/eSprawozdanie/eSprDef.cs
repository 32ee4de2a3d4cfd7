/*
 * Loads a settings XML rooted at Metryka into public string fields and can write a new file of the
 * same kind. The constructor reads three fixed places: the root's children for entity data,
 * Metryka/Gartevik for gateway and local settings, and Metryka/ListaPlikow/MetrykaPliku for the
 * report file name and type. Unknown elements are ignored, and for a repeated element the last one
 * wins. The Adres element is kept as a node so that PrepareMetrics can copy it whole.
 * PrepareMetrics writes the entity fields plus one file entry carrying a digest, and leaves out
 * the Gartevik settings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace XadesXml.eSprawozdanie
{
    public class eSprDef
    {
        /// <summary>
        /// Holds the loaded node itself. It stays null when there is no Adres element, and
        /// PrepareMetrics then leaves the address out.
        /// </summary>
        private XmlNode Adres;
        /// <summary>
        /// Every field starts as an empty string, so a missing element leaves "" rather than null.
        /// </summary>
        public string Nip = "";
        public string Regon = "";
        public string Nazwa = "";
        public string DataS = "";
        public string DataW = "";
        public string DataOd = "";
        public string DataDo = "";
        public string FileXml = ""; //ścieżka pliku z prepDokument
        public string Host = ""; //adres web servicesa
        public string CrtFile = ""; //certyfikat dostępu
        public string Sql = ""; //połączenie SQL
        public string User = ""; //uzytik
        public string Oddzial = ""; //oddział
        public string Rok = "";
        public string WorkingDir = ""; //katalog roboczy
        public string FileXsd = ""; //ścieżka do pliku przepDok.xsd
        public string TypDok = ""; //typ dokumentu przekazywanego

        /// <summary>
        /// A null or empty path leaves every field empty without reading anything. A file whose
        /// root is not Metryka loads but fills nothing, since no path matches. Load errors from a
        /// missing file or bad XML are not caught here.
        /// </summary>
        public eSprDef(string cFileDef)
        {
            if (!string.IsNullOrEmpty(cFileDef))
            {
                XmlDocument orepMetryki = new XmlDocument();
                orepMetryki.Load(cFileDef);
                foreach (XmlNode x in orepMetryki.SelectNodes("/Metryka"))
                {
                    // Only direct children are examined, and name matching is exact and
                    // case-sensitive.
                    foreach (XmlNode o in x.ChildNodes)
                    {
                        if (o.Name == "NumerIdentyfikacyjnyNIP")
                        {
                            this.Nip = o.InnerText;
                        }
                        else if (o.Name == "NumerIdentyfikacyjnyREGON")
                        {
                            this.Regon = o.InnerText;
                        }
                        else if (o.Name == "NazwaPodmiotu")
                        {
                            this.Nazwa = o.InnerText;
                        }
                        else if (o.Name == "DataSporzadzenia")
                        {
                            this.DataS = o.InnerText;
                        }
                        else if (o.Name == "DataWyslania")
                        {
                            this.DataW = o.InnerText;
                        }
                        else if (o.Name == "DataOd")
                        {
                            this.DataOd = o.InnerText;
                        }
                        else if (o.Name == "DataDo")
                        {
                            this.DataDo = o.InnerText;
                        }
                        else if (o.Name == "Adres")
                        {
                            this.Adres = o;
                        }
                    }
                }
                // Gateway and local settings sit under Metryka/Gartevik. A missing section leaves
                // those fields empty.
                foreach (XmlNode x in orepMetryki.SelectNodes("/Metryka/Gartevik"))
                {
                    foreach (XmlNode o in x.ChildNodes)
                    {
                        if (o.Name == "Host")
                        {
                            this.Host = o.InnerText;
                        }
                        else if (o.Name == "CrtFile")
                        {
                            this.CrtFile = o.InnerText;
                        }
                        else if (o.Name == "Connect64")
                        {
                            // Connect64 holds the value Base64-encoded. Invalid Base64 makes
                            // DecodeFrom64 throw, which aborts the constructor.
                            this.Sql = DecodeFrom64(o.InnerText);
                        }
                        else if (o.Name == "User")
                        {
                            this.User = o.InnerText;
                        }
                        else if (o.Name == "Oddzial")
                        {
                            this.Oddzial = o.InnerText;
                        }
                        else if (o.Name == "Rok")
                        {
                            this.Rok = o.InnerText;
                        }
                        else if (o.Name == "Dir")
                        {
                            this.WorkingDir = o.InnerText;
                        }
                        else if (o.Name == "FileXsd")
                        {
                            this.FileXsd = o.InnerText;
                        }
                    }
                }
                // With several MetrykaPliku entries, the last one's file name and type are the
                // ones kept.
                foreach (XmlNode x in orepMetryki.SelectNodes("/Metryka/ListaPlikow/MetrykaPliku"))
                {
                    foreach (XmlNode o in x.ChildNodes)
                    {
                        if (o.Name == "NazwaPliku")
                        {
                            this.FileXml = o.InnerText;
                        }
                        else if (o.Name == "TypDokumentu")
                        {
                            this.TypDok = o.InnerText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the elements in a fixed order: identifiers, name, address, the four dates, then a
        /// single file entry. The digest is read from WorkingDir + FileXml, so that file must exist
        /// when this runs.
        /// </summary>
        public void PrepareMetrics(string cFile, AesEncrypt oEncrypt)
        {
            //tworzy plik cFile z istniejącychj danych + przekazaneych)
            if (File.Exists(cFile))
            {
                File.Delete(cFile);
            }
            XmlDocument out_doc = new XmlDocument();
            out_doc.PreserveWhitespace = true;
            // The declaration has no standalone attribute.
            XmlDeclaration dc = out_doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = out_doc.DocumentElement;
            out_doc.InsertBefore(dc, root);

            var metryka = out_doc.CreateElement("Metryka");
            out_doc.AppendChild(metryka);
            metryka.AppendChild(CreateXml(out_doc, "NumerIdentyfikacyjnyNIP", this.Nip));
            metryka.AppendChild(CreateXml(out_doc, "NumerIdentyfikacyjnyREGON", this.Regon));
            metryka.AppendChild(CreateXml(out_doc, "NazwaPodmiotu", this.Nazwa));
            if (this.Adres != null)
                metryka.AppendChild(out_doc.ImportNode(this.Adres, true));
            metryka.AppendChild(CreateXml(out_doc, "DataSporzadzenia", this.DataS));
            metryka.AppendChild(CreateXml(out_doc, "DataWyslania", this.DataW));
            metryka.AppendChild(CreateXml(out_doc, "DataOd", this.DataOd));
            metryka.AppendChild(CreateXml(out_doc, "DataDo", this.DataDo));
            var listaPlikow = CreateXmlNode(out_doc, "ListaPlikow");
            var metrykaPliku = CreateXmlNode(out_doc, "MetrykaPliku");
            metrykaPliku.AppendChild(CreateXml(out_doc, "NazwaPliku", FileXml));
            List<XmlAttr> atList = new List<XmlAttr>();
            atList.Add(new XmlAttr() { Name = "algorithm", Value = "MD5" });
            atList.Add(new XmlAttr() { Name = "encoding", Value = "Base64" });
            // The bytes from oEncrypt.GetMd5 are stored as Base64 text, with attributes naming MD5
            // and Base64.
            metrykaPliku.AppendChild(CreateXml(out_doc, "SkrotPliku", System.Convert.ToBase64String(oEncrypt.GetMd5(WorkingDir + FileXml)), atList));
            metrykaPliku.AppendChild(CreateXml(out_doc, "TypDokumentu", TypDok));
            listaPlikow.AppendChild(metrykaPliku);
            metryka.AppendChild(listaPlikow);
            out_doc.Save(cFile);
        }

        /// <summary>
        /// Unlike the helpers in eSpr, these create elements with no namespace.
        /// </summary>
        private XmlElement CreateXml(XmlDocument oDok, string cTagName, string cContent, List<XmlAttr> aAttr)
        {
            XmlElement oNew = oDok.CreateElement(cTagName);
            oNew.InnerText = cContent;
            foreach (var item in aAttr)
            {
                oNew.SetAttribute(item.Name, item.Value);
            }
            return oNew;
        }

        private XmlElement CreateXml(XmlDocument oDok, string cTagName, string cContent)
        {
            XmlElement oNew = oDok.CreateElement(cTagName);
            oNew.InnerText = cContent;
            return oNew;
        }

        private XmlNode CreateXmlNode(XmlDocument oDok, string cTagName)
        {
            XmlNode oNew = oDok.CreateElement(cTagName);
            return oNew;
        }

        /// <summary>
        /// Turns the Base64 text back into bytes and reads them as ASCII.
        /// </summary>
        private string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.ASCIIEncoding.ASCII.GetString(encodedDataAsBytes);
        }
    }
}
