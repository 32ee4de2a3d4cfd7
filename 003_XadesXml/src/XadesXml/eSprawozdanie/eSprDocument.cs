using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;

namespace XadesXml.eSprawozdanie
{
    /// <summary>
    /// Dokument e-Sprawozdania (bliźniak JpkDocument, którego używa do odczytu i walidacji):
    /// spakowany (FileZip), zaszyfrowany AES (FileAes, AesData) i opisany metryką (GetXmlDok) do podpisu.
    /// </summary>
    public class eSprDocument
    {
        private readonly JpkDocument oDok = new JpkDocument();
        private XmlDocument oMetryka;
        public string FileZip = "";
        public string FileAes = "";
        public byte[] AesData = new byte[0];

        public string LoadMessage { get { return oDok.LoadMessage; } }
        public string ValidateError { get { return oDok.ValidateError; } }
        public List<string> ValidateTab { get { return oDok.ValidateTab; } }

        public bool LoadXml(string cFileName, eSpr oSpr)
        {
            // nazwa pliku z metryki względem katalogu roboczego (jak w eSprDef.PrepareMetrics)
            return oDok.LoadXml(Path.Combine(oSpr.Def.WorkingDir, cFileName));
        }

        public bool Validated(string cPathXsd)
        {
            return oDok.Validated(cPathXsd);
        }

        /// <summary>
        /// Pakuje sprawozdanie do zip, szyfruje je AES-256 i przygotowuje metrykę (eSprDef.PrepareMetrics).
        /// </summary>
        public void PrepareXmlDok(eSprSql oSql, eSprDef oDef)
        {
            // WorkingDir is concatenated without Path.Combine, so it must end with a separator. An
            // existing file is reused; GetXmlSource is written only when the file is missing.
            string cZrodlo = oDef.WorkingDir + Path.GetFileName(oDef.FileXml);
            if (!File.Exists(cZrodlo))
                File.WriteAllText(cZrodlo, GetXmlSource(), Encoding.UTF8);
            // "Spr.xml" gives "Spr.zip" and then "Spr.zip.aes".
            FileZip = Path.GetFileNameWithoutExtension(oDef.FileXml) + ".zip";
            FileAes = FileZip + ".aes";
            using (Ionic.Zip.ZipFile oZip = new Ionic.Zip.ZipFile())
            {
                // An empty directory puts the file at the root of the archive.
                oZip.AddFile(cZrodlo, "");
                oZip.Save(oDef.WorkingDir + FileZip);
            }
            AesEncrypt oEncrypt = new AesEncrypt();
            // A fresh random key is made on every call. The same oEncrypt must reach
            // PrepareMetrics so the metric describes the key that encrypted AesData.
            oEncrypt.CreateKey(oEncrypt.RandomString(32), 32);
            AesData = oEncrypt.AES_Encrypt(File.ReadAllBytes(oDef.WorkingDir + FileZip));
            File.WriteAllBytes(oDef.WorkingDir + FileAes, AesData);
            // AddFile takes text, so the binary zip and AES data go in as Base64.
            oSql.AddFile("Zip", FileZip, Convert.ToBase64String(File.ReadAllBytes(oDef.WorkingDir + FileZip)));
            oSql.AddFile("Aes", FileAes, Convert.ToBase64String(AesData));

            // Overwritten on every call.
            string cMetryka = oDef.WorkingDir + "Metryka.Xml";
            oDef.PrepareMetrics(cMetryka, oEncrypt);
            // Whitespace is kept so the later signature covers the metric exactly as written.
            oMetryka = new XmlDocument { PreserveWhitespace = true };
            oMetryka.Load(cMetryka);
        }

        public string GetXmlSource()
        {
            return oDok.GetXmlSource();
        }

        public string GetXmlDok()
        {
            // Gives "" until PrepareXmlDok has run.
            return oMetryka == null ? "" : oMetryka.OuterXml;
        }
    }

    /// <summary>
    /// Odpowiedź serwisu e-Sprawozdań.
    /// </summary>
    public class eSprResponse
    {
        public string ServiceCode = "";
        public string ServiceName = "";
        public string ReferenceNumber = "";
        public string TimeStamp = "";
        public string Message = "";
        public string Code = "";
        public string Upo = "";
        public string Url = "";
        public bool IsErr = false;
    }

    /// <summary>
    /// Pliki wysyłki e-Sprawozdania w tabeli eSprPlik (bez połączenia tylko w pamięci).
    /// </summary>
    public class eSprSql
    {
        public List<JpkSqlFile> Files = new List<JpkSqlFile>();
        private readonly string cConnect;

        public eSprSql(string cConnect, string cDir)
        {
            this.cConnect = cConnect;
        }

        public void AddFile(string cTyp, string cName, string cContent)
        {
            // The file joins the in-memory list before the insert, so it stays listed even when
            // the insert throws. Null content is stored as "".
            Files.Add(new JpkSqlFile { Typ = cTyp, FileName = cName, Content = Encoding.UTF8.GetBytes(cContent ?? ""), Message = "" });
            // A null or empty connection string keeps files in memory only.
            if (String.IsNullOrEmpty(cConnect))
                return;
            using (SqlConnection oCon = new SqlConnection(cConnect))
            using (SqlCommand oCmd = new SqlCommand("INSERT INTO eSprPlik (Typ, FileName, Content, Data) VALUES (@typ, @name, @content, GETDATE())", oCon))
            {
                oCmd.Parameters.AddWithValue("@typ", cTyp);
                oCmd.Parameters.AddWithValue("@name", cName);
                oCmd.Parameters.AddWithValue("@content", cContent ?? "");
                oCon.Open();
                oCmd.ExecuteNonQuery();
            }
        }
    }
}
