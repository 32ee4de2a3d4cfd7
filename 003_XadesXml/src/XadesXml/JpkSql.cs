/*
 * Files are collected in memory through AddFile, and SaveSes later writes the session and those
 * files once the response carries a reference number. All SQL goes through Polecenie with
 * positional parameters. Paths are built as cDir plus a file name by plain concatenation, so cDir
 * must already end with a path separator.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace XadesXml
{
    /// <summary>
    /// Pliki sesji JPK (Files, zapisywane w tabeli JpkPlik) i sesje (tabela JpkSesja); bez połączenia
    /// ostatnia sesja zostaje w pliku JpkSesja.Txt w katalogu roboczym.
    /// </summary>
    class JpkSql
    {
        public List<JpkSqlFile> Files = new List<JpkSqlFile>();
        private string cConnect;
        private string cDir;

        public JpkSql(string cConnect, string cDir)
        {
            this.cConnect = cConnect;
            this.cDir = cDir;
        }

        public void AddFile(string cTyp, string cName, byte[] aContent)
        {
            Files.Add(new JpkSqlFile { Typ = cTyp, FileName = cName, Content = aContent, Message = "" });
        }

        /// <summary>
        /// Strings are stored as UTF-8 bytes, the same encoding GetFileXml decodes.
        /// </summary>
        public void AddFile(string cTyp, string cName, string cContent)
        {
            AddFile(cTyp, cName, Encoding.UTF8.GetBytes(cContent));
        }

        private SqlCommand Polecenie(SqlConnection oCon, string cSql, params object[] aPar)
        {
            // Values bind in order to @p0, @p1 and so on; a null argument is sent as DBNull.
            SqlCommand oCmd = new SqlCommand(cSql, oCon);
            for (int i = 0; i < aPar.Length; i++)
                oCmd.Parameters.AddWithValue("@p" + i, aPar[i] ?? DBNull.Value);
            return oCmd;
        }

        /// <summary>
        /// Treść pliku JPK przygotowanego do wysyłki pod identyfikatorem cUpdateId.
        /// </summary>
        public string GetFileXml(string cUpdateId, string cFile)
        {
            using (SqlConnection oCon = new SqlConnection(cConnect))
            {
                oCon.Open();
                object oVal = Polecenie(oCon, "SELECT Content FROM JpkPlik WHERE UpdateId=@p0 AND FileName=@p1", cUpdateId, cFile).ExecuteScalar();
                // A binary column value is decoded as UTF-8; any other value goes through
                // Convert.ToString, so a missing row gives an empty string.
                return oVal is byte[] ? Encoding.UTF8.GetString((byte[])oVal) : Convert.ToString(oVal);
            }
        }

        public string GetLastSes()
        {
            // Without a connection string the last reference number comes from the text file, or
            // an empty string if that file has never been written.
            if (String.IsNullOrEmpty(cConnect))
                return File.Exists(cDir + "JpkSesja.Txt") ? File.ReadAllText(cDir + "JpkSesja.Txt").Trim() : "";
            using (SqlConnection oCon = new SqlConnection(cConnect))
            {
                oCon.Open();
                // The row with the highest Id counts as the latest session; an empty table gives
                // an empty string.
                return Convert.ToString(Polecenie(oCon, "SELECT ReferenceNumber FROM JpkSesja WHERE Id=(SELECT MAX(Id) FROM JpkSesja)").ExecuteScalar());
            }
        }

        /// <summary>
        /// Zapis sesji (numer referencyjny, status) i jej plików.
        /// </summary>
        public void SaveSes(Jpk oJpk)
        {
            // The text file is written even when a database is configured, so it always holds the
            // latest reference number.
            File.WriteAllText(cDir + "JpkSesja.Txt", oJpk.Response.ReferenceNumber);
            if (String.IsNullOrEmpty(cConnect))
                return;
            using (SqlConnection oCon = new SqlConnection(cConnect))
            {
                oCon.Open();
                Polecenie(oCon, "INSERT INTO JpkSesja (ReferenceNumber, Kod, Opis, Upo, Plik, Data) VALUES (@p0, @p1, @p2, @p3, @p4, GETDATE())",
                    oJpk.Response.ReferenceNumber, oJpk.Response.Code, oJpk.Response.Description, oJpk.Response.Upo, oJpk.Def.FileXml).ExecuteNonQuery();
                foreach (JpkSqlFile oFile in Files)
                {
                    // Each file row carries the definition's UpdateId, which GetFileXml later uses
                    // together with the file name to find the content.
                    SqlCommand oCmd = Polecenie(oCon, "INSERT INTO JpkPlik (UpdateId, ReferenceNumber, Typ, FileName, Content, Message) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                        oJpk.Def.UpdateId, oJpk.Response.ReferenceNumber, oFile.Typ, oFile.FileName, null, oFile.Message ?? "");
                    // The content parameter was created from null, which leaves it typed as text;
                    // setting VarBinary before the value lets both byte content and DBNull reach
                    // the binary column.
                    oCmd.Parameters["@p4"].SqlDbType = System.Data.SqlDbType.VarBinary;
                    oCmd.Parameters["@p4"].Value = (object)oFile.Content ?? DBNull.Value;
                    oCmd.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Odpowiedź serwisu JPK (InitUploadSigned, Status) i pliki do przesłania (Blob).
    /// </summary>
    class JpkResponse
    {
        public string ReferenceNumber = "";
        public string TimeoutInSec = "";
        public string Message = "";
        public string Code = "";
        public string Description = "";
        public string Details = "";
        public string TimeStamp = "";
        public string Upo = "";
        public bool IsErr = false;
        public bool IsUpo = false;
        public bool Response = false;
        public List<JpkBlobFile> Blob = new List<JpkBlobFile>();

        public void Clear()
        {
            // Resets every field and empties Blob so one instance can be reused for another
            // request.
            ReferenceNumber = TimeoutInSec = Message = Code = Description = Details = TimeStamp = Upo = "";
            IsErr = IsUpo = Response = false;
            Blob.Clear();
        }

        /// <summary>
        /// Łączy pliki do przesłania z zaszyfrowanymi częściami dokumentu (po nazwie części).
        /// </summary>
        public void FindFiles(List<JpkCodedFile> aCoded)
        {
            // Each blob is compared with every coded part by name; a match sets the blob's path
            // and marks both sides, and a blob with no match keeps OkFile false. If two parts
            // share a name, the later one's path wins.
            foreach (JpkBlobFile oBlob in Blob)
                foreach (JpkCodedFile oCoded in aCoded)
                    if (oCoded.ShortName == oBlob.FileName)
                    {
                        oBlob.FilePath = oCoded.FilePath;
                        oBlob.OkFile = true;
                        oCoded.Found = true;
                    }
        }
    }
}
