/*
 * Reads a report description XML file into fields and lists that the report code consumes.
 * ReadXml2 loads the file and takes settings from the resume section into public fields. Then,
 * depending on the tryb value, it fills the variable list and SQL settings (mode Q) or the command
 * list, and mode M also fills command groups. ReadXmlList reads the resume, then either commands
 * (mode P) or variables and record rows, building a DataTable whose column types come from the
 * first record. Results are read back through GetVar, GetCmd, GetTable, the public oGrps list and
 * GetPitDef, and connection strings are also copied into Util.SqlAdo.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Data;

namespace ZaldaRex
{
    /// <summary>
    /// Plain carrier for the signing and PIT settings that GetPitDef copies out of a RaportXml.
    /// </summary>
    public class RapPitDef
    {
        public string SignPdf = "";
        public string PitId = "";
        public string cConnect = "";
        public string PitTable = "";
        public string PitTyp = "";
        public string PitOkres = "";
        public string cUser = "";
        public string pTime = "";
    }
    class RaportXml
    {
        /// <summary>
        /// Path given to the constructor; every read method loads from it.
        /// </summary>
        string cFileXml = "";
        /// <summary>
        /// Replaced by ReadXml2 on each call, while ReadXmlList and LoadXml load into the existing
        /// instance.
        /// </summary>
        XmlDocument oDok = new XmlDocument();
        /// <summary>
        /// Built only by ReadXmlList and handed out as a copy by GetTable.
        /// </summary>
        DataTable oRec = new DataTable();
        /// <summary>
        /// GetVar and GetCmd return these live lists, so a later ReadXml2 clears what a caller is
        /// holding.
        /// </summary>
        List<Variables> oVar = new List<Variables>();
        List<Commands> oCmd = new List<Commands>();
        /// <summary>
        /// One entry per group element, filled only when the mode is M.
        /// </summary>
        public List<Groups> oGrps = new List<Groups>();

        public string cFileLst = "";
        public string cType = "";
        public string cAction = "";
        /// <summary>
        /// Value of the tryb element; it decides which sections the read methods parse, and Q, M
        /// and P are the values tested.
        /// </summary>
        public string cMode = "";
        public string cHwnd = "";
        public string cModeProg = "";
        public string cConnect = "";
        public string cSql = "";
        public string cSqlCmd = "";
        public string cTitle = "";
        public string cTempPath = "";
        /// <summary>
        /// Starts true and becomes false only when the delete element holds exactly 0.
        /// </summary>
        public bool lDel = true;

        public string SignPfx = "";
        public string SignTable = "";
        public string SignPwd = "";

        public string SignPdf = "";
        public string PitId = "";
        public string PitRdp = "";
        public string PitTable = "";
        public string PitTyp = "";
        public string PitOkres = "";
        public string cUser = "";
        public string pData = "";
        public string pTime = "";
        
        public string cPdfDir = "";
        //----------------------------------------------------------------------------
        public RaportXml(string cFile)
        {
            cFileXml = cFile;
        }
 
        /// <summary>
        /// Copies eight of the fields into a new RapPitDef; PitRdp, pData, SignTable and the
        /// remaining fields are not carried over.
        /// </summary>
        public  RapPitDef GetPitDef()
	{
            RapPitDef aDef=new RapPitDef()
            {
                SignPdf = SignPdf,
                PitId = PitId,
                cConnect = cConnect,
                PitTable = PitTable,
                PitTyp = PitTyp,
                PitOkres = PitOkres,
                cUser = cUser,
                pTime = pTime
            };
            return aDef;
	}

        //----------------------------------------------------------------------------
        public void ReadXml2()
        {
            // A fresh document and emptied lists make each call start over. The string fields,
            // however, keep values from an earlier read when the new file lacks the element.
            oDok = new XmlDocument();
            oDok.Load(cFileXml);
            oVar.Clear();
            oCmd.Clear();
            oGrps.Clear();
            lDel = true;
            // Every resume element is scanned, and a later matching child overwrites an earlier
            // one. Unknown child names are ignored, and names are matched case-sensitively.
            foreach (XmlNode oParNode in oDok.SelectNodes("/raport/resume"))
            {
                foreach (XmlNode oChildNode in oParNode.ChildNodes)
                {
                    if (oChildNode.Name == "boxfile")
                    {
                        cFileLst = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "boxtype")
                    {
                        cType = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "boxhwnd")
                    {
                        cHwnd = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "wynik")
                    {
                        cAction = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "tryb")
                    {
                        cMode = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "modeprog")
                    {
                        cModeProg = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "title")
                    {
                        cTitle = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "ctemppath")
                    {
                        cTempPath = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "delete")
                    {
                        // Only the exact text 0 turns deletion off; empty text or any other value
                        // keeps it on.
                        lDel = oChildNode.InnerText == "0" ? false : true;
                    }
                    else if (oChildNode.Name == "signpdf")
                    {
                        SignPdf = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "signtable")
                    {
                        SignTable = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "SqlConnect")
                    {
                        cConnect = oChildNode.InnerText;
                        // The connection string is also published to Util.SqlAdo for other code to
                        // use.
                        Util.SqlAdo = cConnect;
                    }
                    else if (oChildNode.Name == "PitId")
                    {
                        PitId = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "PitRdp")
                    {
                        PitRdp = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "PitTable")
                    {
                        PitTable = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "PitTyp")
                    {
                        PitTyp = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "PitOkres")
                    {
                        PitOkres = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "user")
                    {
                        cUser = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "data")
                    {
                        pData = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "time")
                    {
                        pTime = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "AppDir")
                    {
                        cPdfDir = oChildNode.InnerText;
                    }
                }
            }
            // Mode Q reads variables and SQL settings and no commands; every other mode reads
            // commands instead.
            if (cMode == "Q")
            {
                foreach (XmlNode oParVar in oDok.SelectNodes("/raport/variable"))
                {
                    foreach (XmlNode oChildNode in oParVar.ChildNodes)
                    {
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        // Each variable defaults to type C and an empty name. The Nazwa and Typ
                        // attributes override them, and other attributes are ignored.
                        string cTypVar = "C";
                        string cNameVar="";
                        for (int x = 0; x < oAttr.Count; x ++)
                        {
                            if (oAttr[x].Name == "Nazwa")
                            {
                                cNameVar = oAttr[x].InnerText;
                            }
                            else if (oAttr[x].Name == "Typ")
                            {
                                cTypVar = oAttr[x].InnerText;
                            }
                        }
                        // The value is the element's inner text, so any nested markup is flattened
                        // to its text.
                        oVar.Add(new Variables
                        {
                            Name = cNameVar,
                            Val = oChildNode.InnerText,
                            Typ = cTypVar
                        });
                    }
                }
                foreach (XmlNode oParSql in oDok.SelectNodes("/raport/sql"))
                {
                    foreach (XmlNode oChildNode in oParSql.ChildNodes)
                    {
                        // Connect, Sql and SqlCmd children are recognised. Connect overwrites any
                        // connection taken from the resume section, since this loop runs later.
                        if (oChildNode.Name == "Connect")
                        {
                            cConnect = oChildNode.InnerText;
                            Util.SqlAdo = cConnect;
                        }
                        else if (oChildNode.Name == "Sql")
                        {
                            cSql = oChildNode.InnerText;
                        }
                        else if (oChildNode.Name == "SqlCmd")
                        {
                            cSqlCmd = oChildNode.InnerText;
                        }
                    }
                }
            }
            else
            {
                foreach (XmlNode oParCmd in oDok.SelectNodes("/raport/commands"))
                {
                    foreach (XmlNode oChildNode in oParCmd.ChildNodes)
                    {
                        // Each child of commands becomes one Commands entry: the element name is
                        // the command, the inner text its Name, and every attribute becomes a
                        // Variables entry with a name and value but no type. For example, an
                        // element print with attribute copies="2" and text report gives Cmd print,
                        // Name report and one attribute copies with value 2.
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        List<Variables> oParam = new List<Variables>();
                        if (oAttr.Count > 0)
                        {
                            for (int x = 0; x < oAttr.Count; x++)
                            {
                                oParam.Add(new Variables { Name = oAttr[x].Name, Val = oAttr[x].InnerText });
                            }
                        }
                        oCmd.Add(new Commands
                        {
                            Cmd = oChildNode.Name,
                            Name = oChildNode.InnerText,
                            Attr = oParam
                        });
                    }
                }
            }
            // Mode M is not Q, so the top-level commands above are read as well, and groups are
            // added on top of them.
            if (cMode == "M") //Tryb M 
            {
		        foreach (XmlNode oParCmd in oDok.SelectNodes("/raport/group"))  //Tryb M
		        {
                    // A group without an id element keeps a null Id; when present, the id text is
                    // trimmed.
                    Groups oGrp=new Groups();
			        foreach( XmlNode oChildNode in oParCmd.ChildNodes)
			        {
                        if (oChildNode.Name == "id")
                        {
                            oGrp.Id = oChildNode.InnerText.Trim();
                        }
                        else if (oChildNode.Name == "commands")
			            {
				            // Commands inside a group are parsed the same way as top-level
				            // commands and appended to that group's own list.
				            foreach( XmlNode oItem in oChildNode.ChildNodes)
                            {
					            XmlAttributeCollection oAttr = oItem.Attributes;
					            List<Variables> oParam = new List<Variables>();
					            if( oAttr.Count > 0)
					            {
						            for( int x=0;  x < oAttr.Count; x ++)
						            {
							            oParam.Add( new Variables { Name=oAttr[x].Name, Val=oAttr[x].InnerText} );
						            }
					            }
					            oGrp.Commands.Add( new Commands {
						            Cmd=oItem.Name,
						            Name=oItem.InnerText, 
						            Attr=oParam }
					            ); 
				            } 
			            } 
			        }
                    oGrps.Add(oGrp);
		        }
	        }
        }
        //---------------------------------------------------------------------------
        public void ReadXmlList(ref ListBox oList)
        {
            // Loads into the existing document and does not clear oVar, oCmd or oRec, so a second
            // call adds to whatever the first left behind.
            oDok.Load(cFileXml);
            foreach (XmlNode oParNode in oDok.SelectNodes("/raport/resume"))
            {
                // Only boxfile, boxtype, wynik and tryb are read here; other resume settings keep
                // their previous values.
                foreach (XmlNode oChildNode in oParNode.ChildNodes)
                {
                    if (oChildNode.Name == "boxfile")
                    {
                        cFileLst = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "boxtype")
                    {
                        cType = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "wynik")
                    {
                        cAction = oChildNode.InnerText;
                    }
                    else if (oChildNode.Name == "tryb")
                    {
                        cMode = oChildNode.InnerText;
                    }
                }
            }
            // Mode P reads commands; every other mode reads variables and record data.
            if (cMode == "P")
            {
                foreach (XmlNode oParCmd in oDok.SelectNodes("/raport/commands"))
                {
                    foreach (XmlNode oChildNode in oParCmd.ChildNodes)
                    {
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        List<Variables> oParam = new List<Variables>();
                        if (oAttr.Count > 0)
                        {
                            for (int x = 0; x < oAttr.Count; x++)
                            {
                                oParam.Add(new Variables { Name = oAttr[x].Name, Val = oAttr[x].InnerText });
                            }
                        }
                        oCmd.Add(new Commands
                        {
                            Cmd = oChildNode.Name,
                            Name = oChildNode.InnerText,
                            Attr = oParam
                        });
                    }
                }
            }
            else
            {
                foreach (XmlNode oParVar in oDok.SelectNodes("/raport/variable"))
                {
                    foreach (XmlNode oChildNode in oParVar.ChildNodes)
                    {
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        // Here the variable name is the element name, and the type is the first
                        // attribute's value whatever that attribute is called, defaulting to C.
                        string cTypVar = "C";
                        if (oAttr.Count > 0)
                        {
                            cTypVar = oAttr[0].InnerText;
                        }
                        oVar.Add(new Variables
                        {
                            Name = oChildNode.Name,
                            Val = oChildNode.InnerText,
                            Typ = cTypVar
                        });
                    }
                }
                // Column layout is taken from the first record only. Each later record's children
                // must use names from that set, or the assignment to the row fails.
                XmlNodeList oRecord = oDok.SelectNodes("/raport/object/page/records/record");
                if (oRecord.Count > 0)
                {
                    foreach (XmlNode oChildNode in oRecord.Item(0).ChildNodes)
                    {
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        string cField = "C";
                        if (oAttr.Count > 0)
                        {
                            cField = oAttr[0].InnerText;
                        }
                        // Type codes: N maps to decimal, D to DateTime, L to bool, and anything
                        // else to string.
                        if (cField == "N")
                        {
                            oRec.Columns.Add(oChildNode.Name, typeof(System.Decimal));
                        }
                        else if (cField == "D")
                        {
                            oRec.Columns.Add(oChildNode.Name, typeof(DateTime));
                        }
                        else if (cField == "L")
                        {
                            oRec.Columns.Add(oChildNode.Name, typeof(bool));
                        }
                        else
                        {
                            oRec.Columns.Add(oChildNode.Name, typeof(string));
                        }
                    }
                }
                foreach (XmlNode oRow in oRecord)
                {
                    DataRow oNewRow = oRec.NewRow();
                    foreach (XmlNode oChildNode in oRow.ChildNodes)
                    {
                        XmlAttributeCollection oAttr = oChildNode.Attributes;
                        string cField = "C";
                        if (oAttr.Count > 0)
                        {
                            cField = oAttr[0].InnerText;
                        }
                        if (cField == "N")
                        {
                            // Dots become commas before parsing with the pl-PL culture, so 1234.50
                            // becomes 1234,50 and parses to 1234.50. Text that does not parse
                            // gives 0 rather than an error.
                            string cValue = oChildNode.InnerText.Replace(".", ",");
                            decimal nValue = 0;
                            try
                            {
                                nValue = System.Convert.ToDecimal(cValue, System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
                            }
                            catch
                            {
                                nValue = 0;
                            }
                            oNewRow[oChildNode.Name] = nValue;
                        }
                        else if (cField == "D")
                        {
                            if (oChildNode.InnerText == "")
                            {
                                // Empty date text becomes DateTime.MinValue rather than a null
                                // value.
                                oNewRow[oChildNode.Name] = System.DateTime.MinValue;
                            }
                            else
                            {
                                string cValue = oChildNode.InnerText;
                                // Expects the day first with one-character separators: for
                                // dd.mm.yyyy the parts yyyy, .mm. and dd give yyyy.mm.dd, and the
                                // replace turns that into yyyy-mm-dd for Convert.ToDateTime. Text
                                // shorter than 10 characters makes Substring throw.
                                cValue = cValue.Substring(6, 4) + cValue.Substring(2, 4) + cValue.Substring(0, 2);
                                oNewRow[oChildNode.Name] = System.Convert.ToDateTime(cValue.Replace(".", "-"));
                            }
                        }
                        else if (cField == "L")
                        {
                            // Only the text 1 is true; anything else, including empty text, is
                            // false.
                            oNewRow[oChildNode.Name] = oChildNode.InnerText == "1" ? true : false ;
                        }
                        else
                        {
                            oNewRow[oChildNode.Name] = oChildNode.InnerText;
                        }
                    }
                    oRec.Rows.Add(oNewRow);
                }
                
            }
            // This method only refreshes the ListBox and never fills it; a null reference is
            // allowed.
            if(oList != null) 
            {
                oList.Update();
            }
        }
        //---------------------------------------------------------------------------
        public void ReadXml1( ref ListBox oList )
        {
            // Streams the file node by node and lists each element name and each text value in the
            // ListBox for inspection; here the ListBox must not be null.
            using (XmlTextReader oReader = new XmlTextReader(cFileXml))
            {
                // With no resolver, external references such as a DTD are not fetched.
                oReader.XmlResolver = null;
                while (oReader.Read())
                {
                    switch (oReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            oList.Items.Add("Element : " + oReader.Name + " : " + oReader.LocalName);
                            break;
                        case XmlNodeType.Text:
                            oList.Items.Add("Tekst : " + oReader.Value);
                            break;
                    }
                }
            }
            oList.Update();
        }
        //---------------------------------------------------------------------------
        public DataTable GetTable()
        {
            // Returns a copy of both structure and data, so a caller's changes do not reach the
            // table held here.
            return oRec.Copy();
        }
        //---------------------------------------------------------------------------
        public List<Variables> GetVar()
        {
            // The live list is returned, not a copy.
            return oVar;
        }
        //---------------------------------------------------------------------------
        public List<Commands> GetCmd()
        {
            return oCmd;
        }
        //---------------------------------------------------------------------------
        //*** Protected methods ***
        protected void LoadXml()
        {
            // Takes only the first boxfile element anywhere in the document, whatever its parent;
            // an absent element gives an empty string.
            oDok.Load(cFileXml);
            cFileLst = GetXml(oDok, "boxfile");
        }
        private XmlElement GetXml(XmlDocument oXml, string cSeek, string cTag)
        {
            // The new element belongs to the document but is not inserted into it. It holds the
            // inner text of the first cSeek match, or nothing when there is none.
            XmlElement element = oXml.CreateElement( cTag );
            XmlNodeList listNodes = oXml.GetElementsByTagName(cSeek);
            if (listNodes.Count > 0) 
            {
                element.InnerText = listNodes.Item(0).InnerText;        
            }
            return element;
        }
        //---------------------------------------------------------------------------
        private string GetXml(XmlDocument oXml, string cSeek)
        {
            string cItem = "";
            XmlNodeList listNodes = oXml.GetElementsByTagName(cSeek);
            if (listNodes.Count > 0)
            {
                cItem = listNodes.Item(0).InnerText;        
            }
            return cItem;
        }
    }

    /// <summary>
    /// Name and value pair with an optional type code; Typ stays null for command attributes.
    /// </summary>
    internal class Variables
    {
        public string Name { get; set; }
        public object Val { get; set; }
        public string Typ { get; set; }
    }

    /// <summary>
    /// Named list of commands read from one group element in mode M.
    /// </summary>
    internal class Groups
    {
        public string Id { get; set; }
        public List<Commands> Commands { get; set; }
        public Groups()
        {
            // The list is created here so the parser can append to it without a null check.
            Commands = new List<Commands>();
        }
    }

    /// <summary>
    /// Cmd is the element name, Name its inner text and Attr its attributes.
    /// </summary>
    internal class Commands
    {
        public string Cmd { get; set; }
        public string Name { get; set; }
        public List<Variables> Attr { get; set; }
    }
}
