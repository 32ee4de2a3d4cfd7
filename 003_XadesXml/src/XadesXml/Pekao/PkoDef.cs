using System;
using System.Data.SqlClient;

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
    }
}
