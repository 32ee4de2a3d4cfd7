/*
 * Reads a submission definition from an XML file whose root is JpkSend, copying the text of each
 * recognised child element into the public field of the same meaning. Unknown elements are
 * ignored, missing ones keep their defaults, and a repeated element overwrites the earlier value.
 * Connect64 is Base64-decoded into Sql. When the test flag is set, Host and CrtFile are replaced
 * after parsing.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;
using System.Security.Policy;

namespace XadesXml
{
    class JpkDef
    {
        public String Kod = "";
        public String Typ = "";
        /// <summary>
        /// Default used when the file has no Schema element.
        /// </summary>
        public String Schema = "1-1";
        public String FileXml = "";
        public String Host = "";
        public String CrtFile = "";
        /// <summary>
        /// Decoded connection string. Jpk creates JpkSql from it and uses it, together with
        /// UpdateId, to choose the database load path.
        /// </summary>
        public String Sql = "";
        public String User = "";
        public String Tryb = "";
        public String Oddzial = "";
        public String Rok = "";
        /// <summary>
        /// Other files join this to file names by plain concatenation, so it must end with a
        /// separator.
        /// </summary>
        public String WorkingDir = "";
        public String Ident = "";
        public String FileXsd = "";
        public String VatId = "";
        public String UpdateId = "";
        public JpkDef(String cFileDef,Boolean lTest)
        {
            // With an empty name no file is read and every field keeps its default. A missing or
            // malformed file makes Load throw, and nothing here catches it.
            if (!String.IsNullOrEmpty(cFileDef))
            {
                XmlDocument Roots = new XmlDocument();
                Roots.Load(cFileDef);
                // The absolute path matches only a root element named JpkSend; any other root
                // leaves all defaults.
                foreach (XmlNode Root in Roots.SelectNodes("/JpkSend"))
                {
                    foreach (XmlNode n in Root.ChildNodes)
                    {
                        if (n.Name == "Kod")
                        {
                            Kod = n.InnerText;

                        }
                        else if (n.Name == "Typ")
                        {
                            Typ = n.InnerText;
                        }
                        else if (n.Name == "Schema")
                        {
                            Schema = n.InnerText;
                        }
                        else if (n.Name == "File")
                        {
                            FileXml = n.InnerText;
                        }
                        else if (n.Name == "Host")
                        {
                            Host = n.InnerText;

                        }
                        else if (n.Name == "CrtFile")
                        {
                            CrtFile = n.InnerText;
                        }
                        else if (n.Name == "Connect64")
                        {
                            Sql = DecodeFrom64(n.InnerText);
                        }
                        else if (n.Name == "User")
                        {
                            User = n.InnerText;
                        }
                        else if (n.Name == "Tryb")
                        {
                            Tryb = n.InnerText;
                        }
                        else if (n.Name == "Oddzial")
                        {
                            Oddzial = n.InnerText;
                        }
                        else if (n.Name == "Rok")
                        {
                            Rok = n.InnerText;
                        }
                        else if (n.Name == "Dir")
                        {
                            WorkingDir = n.InnerText;
                        }
                        else if (n.Name == "Ident")
                        {
                            Ident = n.InnerText;
                        } else if (n.Name == "FileXsd")
                        {
                            FileXsd = n.InnerText;
                        } else if (n.Name == "VatId")
                        {
                            VatId = n.InnerText;
                        } else if (n.Name == "UpdateId")
                        {
                             UpdateId = n.InnerText;
                        }


                    }
                }
            }
            // Applied after parsing, so these fixed values override whatever the file supplied.
            if (lTest)
            {
                Host = "https://test-e-dokumenty.mf.gov.pl";
                CrtFile = "D:\\TEMP\\XADES\\test-e-dokumenty.mf.gov.pl_ssl.crt";
            }
            
        }

        /// <summary>
        /// Every 4 Base64 characters decode to 3 bytes, each turned into one ASCII character.
        /// Invalid Base64 throws FormatException, and bytes above 127 become '?'.
        /// </summary>
        private String DecodeFrom64(String encodedData)
        {
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.ASCII.GetString(encodedDataAsBytes);
        }

    }
}
