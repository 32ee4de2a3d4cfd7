using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace XadesXml
{
    /// <remarks/>
    public class JpkSqlFile
    {
        /// <remarks/>
        public string Typ { get; set; }

        /// <remarks/>
        public string FileName { get; set; }

        /// <remarks/>
        public byte[] Content { get; set; }

        /// <remarks/>
        public string Message { get; set; }
    }
}
