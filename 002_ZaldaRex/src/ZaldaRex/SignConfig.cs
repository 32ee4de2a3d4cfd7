/*
 * Parses XML with a Podpisy root: Position children set the page and rectangle, and each Podpis
 * element becomes a SignCert that pairs a certificate serial with an image file and format.
 * LoadXml must run before FindCert, which copies the matching file and format into cFile and
 * cFormat.
 */
using System;
using System.Collections.Generic;
using System.Xml; 

namespace ZaldaRex
{
    class SignCert
    {
        public String Cert = "";
        public String File = "";
        public String Format = "";
    }

    class SignConfig
    {
        public String cFile = "";
        public String cFormat = "";

        // default position
        public int nPage = 1;
        /// <summary>
        /// Lower-left (nX1,nY1) and upper-right (nX2,nY2) in PDF points; the defaults give a 210 by
        /// 70 box.
        /// </summary>
        public int nX1 = 40;
        public int nY1 = 50;
        public int nX2 = 250;
        public int nY2 = 120;
        public List<SignCert> certs = new List<SignCert>();

        public void LoadXml(String cXml)
        {
            // Only the entry list is reset; position values the XML omits keep their defaults or
            // an earlier load's values.
            certs.Clear();

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(cXml);
            foreach (XmlNode nall in xml.SelectNodes("/Podpisy/Position"))
            {
                foreach (XmlNode n in nall.ChildNodes)
                {
                    if (n.Name == "Page")
                    {
                        // Names match case-sensitively, other children are ignored, a repeated
                        // element overwrites the earlier value, and non-numeric text throws
                        // FormatException.
                        nPage = int.Parse(n.InnerText);
                    }
                    else if (n.Name == "PosX1")
                    {
                        nX1 = int.Parse(n.InnerText);
                    }
                    else if (n.Name == "PosY1")
                    {
                        nY1 = int.Parse(n.InnerText);
                    }
                    else if (n.Name == "PosX2")
                    {
                        nX2 = int.Parse(n.InnerText);
                    }
                    else if (n.Name == "PosY2")
                    {
                        nY2 = int.Parse(n.InnerText);
                    }
                }
            }

            foreach (XmlNode n in xml.SelectNodes("/Podpisy/Podpis"))
            {
                SignCert sc = new SignCert();
                foreach (XmlNode n2 in n.ChildNodes)
                {
                    if (n2.Name == "Cert")
                    {
                        sc.Cert = n2.InnerText.ToUpper().Replace(" ","");
                    }
                    else if (n2.Name == "File")
                    {
                        sc.File = n2.InnerText;
                    }
                    else if (n2.Name == "Format")
                    {
                        sc.Format = n2.InnerText;
                    }
                }
                certs.Add( sc );
            }
        }

        public void FindCert( String SerialNum )
        {
            cFile = "";
            cFormat = "";
            for (int i = 0; i < certs.Count; i++)
            {
                // Both sides are normalised the same way, so "0a 1b" matches "0A1B"; the loop does
                // not stop at a match, so the last matching entry wins.
                if (certs[i].Cert == SerialNum.ToUpper().Replace(" ", ""))
                {
                    cFile = certs[i].File;
                    cFormat = certs[i].Format;
                }
            }
        }
    }
}
