using System.Collections.Generic;
using System.Xml;

namespace XadesXml
{
    /// <summary>
    /// Jeden PIT do wysłania: dane podatnika i dokument (Pit).
    /// </summary>
    public class DanePit
    {
        public string Nazwisko = "";
        public string Imie = "";
        public string Id = "";
        public XmlNode Pit;
        internal XmlElement oElement;
    }

    /// <summary>
    /// Plik wysyłki PIT: &lt;PitXml&gt;&lt;Host&gt;adres bramki&lt;/Host&gt;&lt;DanePit Id=".."&gt;&lt;Nazwisko/&gt;&lt;Imie/&gt;&lt;Pit&gt;dokument&lt;/Pit&gt;&lt;/DanePit&gt;..&lt;/PitXml&gt;.
    /// Wynik każdej wysyłki (Kod, Opis, RefId, UPO) zapisuje się w elemencie Wynik jego DanePit.
    /// </summary>
    public class PitXml
    {
        public string Host = "";
        public List<DanePit> oDanePit = new List<DanePit>();
        private readonly XmlDocument oDok = new XmlDocument();
        private readonly string cPlik;

        public PitXml(string cPlik)
        {
            this.cPlik = cPlik;
            oDok.PreserveWhitespace = true;
            oDok.Load(cPlik);
            XmlNode oHost = oDok.DocumentElement.SelectSingleNode("Host");
            Host = oHost == null ? "" : oHost.InnerText.Trim();
            foreach (XmlElement e in oDok.DocumentElement.SelectNodes("DanePit"))
                oDanePit.Add(new DanePit
                {
                    Id = e.GetAttribute("Id"),
                    Nazwisko = Tekst(e, "Nazwisko"),
                    Imie = Tekst(e, "Imie"),
                    Pit = e.SelectSingleNode("Pit"),
                    oElement = e
                });
        }

        public int Count
        {
            get { return oDanePit.Count; }
        }

        private static string Tekst(XmlElement e, string cNazwa)
        {
            XmlNode n = e.SelectSingleNode(cNazwa);
            return n == null ? "" : n.InnerText.Trim();
        }

        /// <summary>
        /// Dokument przyjęty do przetwarzania: status i numer referencyjny do późniejszego odbioru UPO.
        /// </summary>
        public void Update(SoapResp oResp, DanePit oPit, string cSigned, string cId)
        {
            Wynik(oResp, oPit, null);
        }

        /// <summary>
        /// Wynik wysyłki z UPO (gdy status 200).
        /// </summary>
        public void Save(SoapResp oResp, string cXml, DanePit oPit, string cSigned)
        {
            Wynik(oResp, oPit, oResp.Kod == "200" ? oResp.Opis : null);
        }

        private void Wynik(SoapResp oResp, DanePit oPit, string cUpo)
        {
            XmlElement oWynik = (XmlElement)oPit.oElement.SelectSingleNode("Wynik") ?? (XmlElement)oPit.oElement.AppendChild(oDok.CreateElement("Wynik"));
            oWynik.SetAttribute("Kod", oResp.Kod);
            oWynik.SetAttribute("RefId", oResp.RefId);
            oWynik.SetAttribute("Opis", cUpo == null ? oResp.Opis : "");
            if (cUpo != null)
                oWynik.InnerText = cUpo;
            oDok.Save(cPlik);
        }
    }
}
