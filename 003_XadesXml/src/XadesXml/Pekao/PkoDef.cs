using System;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace XadesXml.Pekao
{
    /// <summary>
    /// Ustawienia wysyłki do banku: podpis, wysyłka, katalog odpowiedzi, identyfikator paczki (GUID)
    /// i połączenie SQL, w którym SaveSql zapisuje wysyłkę (tabela PkoWysylka).
    /// </summary>
    class PkoDef
    {
        public bool Sign = true;
        public bool Send = true;
        public string AppDir = "";
        public string GUID = "";
        public string Sql = "";

        public PkoDef()
        {
        }

        /// <summary>
        /// Ustawienia z pliku zlecenia: Sign, Send (TAK/NIE), AppDir, GUID, Connect64 (połączenie SQL w Base64).
        /// </summary>
        public PkoDef(XmlElement oDef)
        {
            Func<string, string> fPole = c => oDef[c] == null ? "" : oDef[c].InnerText.Trim();
            Sign = fPole("Sign") != "NIE";
            Send = fPole("Send") != "NIE";
            AppDir = fPole("AppDir");
            GUID = fPole("GUID");
            Sql = Encoding.ASCII.GetString(Convert.FromBase64String(fPole("Connect64")));
        }

        public void SaveSql()
        {
            if (String.IsNullOrEmpty(Sql))
                return;
            using (SqlConnection oCon = new SqlConnection(Sql))
            using (SqlCommand oCmd = new SqlCommand("INSERT INTO PkoWysylka (GUID, AppDir, Data) VALUES (@guid, @dir, GETDATE())", oCon))
            {
                oCmd.Parameters.AddWithValue("@guid", GUID);
                oCmd.Parameters.AddWithValue("@dir", AppDir);
                oCon.Open();
                oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SendPko: każdy &lt;Przelew Id=".."&gt; pliku zlecenia (koperta SOAP z poleceniem) wysłany przez PkoSend.SendPrzelew
        /// z ustawieniami z korzenia pliku.
        /// </summary>
        public static bool Przelewy(string cPlik, X509Certificate2 oCert)
        {
            XmlDocument oZlecenie = new XmlDocument();
            oZlecenie.Load(cPlik);
            PkoSend oSend = new PkoSend { def = new PkoDef(oZlecenie.DocumentElement) };
            bool lOk = true;
            foreach (XmlElement oPrzelew in oZlecenie.DocumentElement.SelectNodes("Przelew"))
            {
                XmlDocument oDok = new XmlDocument();
                oDok.AppendChild(oDok.ImportNode(oPrzelew.SelectSingleNode("*"), true));
                Soap.AddTxt("Przelew : " + oPrzelew.GetAttribute("Id"));
                lOk &= oSend.SendPrzelew(oDok, oCert, oCert, oPrzelew.GetAttribute("Id"));
            }
            return lOk;
        }

        /// <summary>
        /// GetPko: wyciąg według zapytania (koperta SOAP GetStatement) do pliku cWynik, a w formacie PDF zapisany i otwarty.
        /// </summary>
        public static bool Wyciag(string cZapytanie, string cWynik, X509Certificate2 oCert)
        {
            XmlDocument oZap = new XmlDocument();
            oZap.Load(cZapytanie);
            XmlNodeList aFormat = oZap.GetElementsByTagName("StmtFrmt", "*");
            return new PkoSend().GetStatemet(oCert, cZapytanie, cWynik, aFormat.Count > 0 && aFormat[0].InnerText.Trim() == "PDF");
        }
    }
}
