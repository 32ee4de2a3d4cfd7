/*
 * Exercises a remote SOAP service for statements and document lists in three ways: through
 * generated proxy types (Test1), through a WCF binding set-up (Test2), and through hand-built SOAP
 * XML posted with HttpWebRequest (Test3 via SendSoap). Test3 loads a saved request, wraps it with
 * Envelope, adds an XML declaration with XmlDok, saves it and posts it with a client certificate.
 * ValidateXml checks that saved file against local XSD files, using TargetNameSpace to key each
 * schema. SendSoap first changes static ServicePointManager settings, which then apply to every
 * later HTTP request in the process. Progress and results are passed as text to Soap.AddTxt.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using XadesXml.pl.pekaobiznes24.www;

namespace XadesXml.Pekao
{
    class PkoTest
    {
        /// <summary>
        /// The single endpoint used by Test2 and Test3; instances hold no other state.
        /// </summary>
        string Url = "https://www.pekaobiznes24.pl/pekao-ccs/ccs00101";

        public PkoTest()
        {
        }

        /// <summary>
        /// Builds both requests as object graphs of the generated proxy types, then calls
        /// GetDocumentList before GetStatement on the same proxy. Each result is only checked for
        /// null and reported, never read. If the list call throws, the exception leaves the method
        /// and the statement call never runs.
        /// </summary>
        public void Test1(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // StatementRequest
            StatementRequest wyc = new StatementRequest();
            // The graph is built top-down: each level is assigned before the next line
            // dereferences it, otherwise that dereference throws NullReferenceException.
            Document2 would = new Document2();
            would.GetStmt = new XadesXml.pl.pekaobiznes24.www.GetStatement();
            // From here on the request is reached only through wyc.Document, so the later lines
            // fill the same object that would refers to.
            wyc.Document = would;
            wyc.Document.GetStmt.MsgId = new MessageIdentyfication1();
            wyc.Document.GetStmt.MsgId.Id = "W001_0002";
            wyc.Document.GetStmt.StmtQryDef = new StatementQueryDefinition();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit = new StatementCriteria();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit = new NewCriteria1();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit = new SearchCriteria1();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.AcctId = new AccountIdentification1();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.AcctId.EQ = new AccountIdentification3Choice1();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.AcctId.EQ.Item = "12345678901234567890123456";
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtValDt = new StatementValueSearch();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtValDt.DtSch = new DatePeriodDetails2();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtValDt.DtSch.Item = "2018";
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtId = new StatementId();
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtId.EQ = "10";
            // Asks for the statement in the XML format, alongside the account, value-date and
            // statement-number criteria set above.
            wyc.Document.GetStmt.StmtQryDef.StmtCrit.NewCrit.SchCrit.StmtFrmt = StatementFormat.XML;

            pekaoccs00101 serw = new pekaoccs00101();
            // Clearing first makes cert the only client certificate this proxy offers in the TLS
            // handshake.
            serw.ClientCertificates.Clear();
            serw.ClientCertificates.Add(cert);
            // The list request filters by report value date, using the FrDt and ToDt range below;
            // it shares no objects with the statement request.
            DocumentListRequest pyt = new DocumentListRequest();
            pyt.Document = new Document14();
            pyt.Document.GetRptLst = new XadesXml.pl.pekaobiznes24.www.GetDocumentList();
            pyt.Document.GetRptLst.MsgId = new MessageIdentification4();
            pyt.Document.GetRptLst.MsgId.Id = "LIST1584";
            pyt.Document.GetRptLst.RptLstQryDef = new DocumentListQueryDefinition();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit = new ReportListCriteria();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit = new NewCriteria2();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit = new SearchCriteria2();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt = new ReportValDate();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch = new DatePeriodDetails7();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch.FrDt = new DateTime(2018, 1, 1);
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch.ToDt = new DateTime(2018, 1, 31);
            DocumentListResponse odp = serw.GetDocumentList(pyt);
            Soap.AddTxt(@"Lista : " + (odp != null ? "jest" : "NULL"));

            StatementResponse wyc1 = serw.GetStatement(wyc);

            Soap.AddTxt(@"Wyciag : " + (wyc1 != null ? "jest" : "NULL"));
        }

        /// <summary>
        /// Configures a WSHttpBinding for transport (HTTPS) security with no client credential
        /// type, turns off message-level credential negotiation and client credentials, and builds
        /// the endpoint address from Url with a trailing slash. No request is sent and cert is not
        /// used.
        /// </summary>
        public void Test2(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            System.ServiceModel.WSHttpBinding myBinding;
            System.ServiceModel.EndpointAddress remoteAddress;

            myBinding = new System.ServiceModel.WSHttpBinding();

            myBinding.Security.Mode = System.ServiceModel.SecurityMode.Transport;
            myBinding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.None;
            myBinding.Security.Message.NegotiateServiceCredential = false;
            myBinding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.None;

            remoteAddress = new System.ServiceModel.EndpointAddress(new Uri(Url + "/"));

            object channel = new object();
        }

        /// <summary>
        /// Builds the same document-list request as Test1 but with a clock-based message Id, then
        /// serializes it with XmlSerializer through an XmlWriter into an in-memory StringWriter.
        /// </summary>
        private void GenerateFromPko()
        {
            // DocumentListRequest 
            DocumentListRequest pyt = new DocumentListRequest();
            pyt.Document = new Document14();
            pyt.Document.GetRptLst = new XadesXml.pl.pekaobiznes24.www.GetDocumentList();
            pyt.Document.GetRptLst.MsgId = new MessageIdentification4();
            // The Id is 18 digits from the local clock: 4-digit year, then month, day, 12-hour
            // hour, minutes, seconds, each 2 digits, and 4 digits of ten-thousandths of a second.
            // Two requests built within the same 0.1 ms therefore get the same Id.
            pyt.Document.GetRptLst.MsgId.Id = DateTime.Now.ToString("yyyyMMddhhmmssffff");
            pyt.Document.GetRptLst.RptLstQryDef = new DocumentListQueryDefinition();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit = new ReportListCriteria();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit = new NewCriteria2();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit = new SearchCriteria2();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt = new ReportValDate();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch = new DatePeriodDetails7();
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch.FrDt = new DateTime(2018, 1, 1);
            pyt.Document.GetRptLst.RptLstQryDef.RptLstCrit.NewCrit.SchCrit.RptValDt.DtSch.ToDt = new DateTime(2018, 1, 31);

            var serializer = new XmlSerializer(typeof(DocumentListRequest));
            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter))
                {
                    serializer.Serialize(xmlWriter, pyt);
                    String xml1 = textWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Validates the file Test3 saves against every *.Xsd file in a fixed local folder plus the
        /// SOAP envelope schema. Because a ValidationEventHandler is attached, validation errors
        /// and warnings go to ValidationCallBack instead of throwing, and reading continues to the
        /// end of the file.
        /// </summary>
        private void ValidateXml()
        {
            DirectoryInfo d = new DirectoryInfo(@"D:\TEMP\PEKAOCONNECT");
            FileInfo[] files = d.GetFiles("*.Xsd");
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // ProcessInlineSchema and ProcessSchemaLocation let schemas embedded in or referenced
            // by the instance be loaded too; ReportValidationWarnings is what makes warnings, such
            // as an element with no matching schema, reach the callback at all.
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
            // The envelope schema is registered under its own namespace and fetched from that same
            // URI, so this line needs the URI to be reachable.
            settings.Schemas.Add("http://schemas.xmlsoap.org/soap/envelope/", "http://schemas.xmlsoap.org/soap/envelope/");
            foreach (FileInfo file in files)
            {
                // Each schema is keyed by the namespace TargetNameSpace scrapes from the file's
                // raw text rather than by one read from parsed XML.
                settings.Schemas.Add(TargetNameSpace(file.FullName), file.FullName);
            }
            using (XmlReader reader = XmlReader.Create(@"D:\TEMP\PkoTest.Xml", settings))
                while (reader.Read()) ;
        }

        /// <summary>
        /// Round trip through a file: loads a saved request document, wraps its root in a SOAP
        /// envelope, prefixes an XML declaration, reports and saves the result to the file
        /// ValidateXml reads, then posts it with the GetStatement action and writes the raw
        /// response text to another file. Load throws if the input is missing or not well-formed.
        /// </summary>
        public void Test3(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            string cPath = @"D:\TEMP\Wyciag_EFD686EEED82497296E1A04144C5E233.Xml";
            XmlDocument oDok = new XmlDocument();
            oDok.Load(cPath);
            // Envelope must run before XmlDok: XmlDok copies only the root element, so the
            // declaration is added to the finished envelope and any declaration of the loaded file
            // is dropped.
            XmlDocument oDocument = XmlDok(Envelope(oDok));
            // InnerXml of the document is the exact string that becomes the request body.
            string cEnvelope = oDocument.InnerXml;
            Soap.AddTxt(@"Doc Xml ready : " + cEnvelope);
            oDocument.Save(@"D:\TEMP\PkoTest.Xml");

            Soap.AddTxt(@"Send POST");
            string cRet = SendSoap(Url, "GetStatement", cert, cEnvelope);
            Soap.AddTxt(@"Response");
            Soap.AddTxt(@"-> " + cRet);
            File.WriteAllText(@"D:\TEMP\WebRespOk.Xml", cRet);
        }

        /// <summary>
        /// Scrapes the targetNamespace value from raw schema text without parsing XML, taking the
        /// first occurrence anywhere in the file. It skips the 15 letters of targetNamespace plus 2
        /// more characters (the = and opening quote), cuts before the first following space and
        /// drops the character just before it (the closing quote). Example: targetNamespace="ab:c"
        /// elem... leaves ab:c" elem..., the space is at index 5, Substring(0, 4) gives ab:c.
        /// Returns empty when the word is absent or starts at position 0, and keeps the whole rest
        /// of the text when no space follows.
        /// </summary>
        private String TargetNameSpace(String cFile)
        {
            // <xsd:schema xmlns:xsd="http://www.w3.org/2001/XMLSchema" targetNamespace="ca:std:ccs:tech:xsd:cmrq.002.001.02" elementFormDefault="qualified" attributeFormDefault="unqualified">
            String cNS = "";
            String cTxt = File.ReadAllText(cFile);

            Int32 nStart = cTxt.IndexOf("targetNamespace");
            if (nStart > 0)
            {
                cNS = cTxt.Substring(nStart + 15 + 2);
                nStart = cNS.IndexOf(@" ");
                if (nStart > 0)
                {
                    cNS = cNS.Substring(0, nStart - 1).Trim();
                }
            }
            return cNS;
        }

        /// <summary>
        /// Every warning is reported with the same fixed no-schema text followed by its actual
        /// message; every error is reported with its message. Neither branch throws, so the reader
        /// keeps going after each event.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                Soap.AddTxt("Warning: Matching schema not found.  No validation occurred." + args.Message);
            }
            else
            {
                Soap.AddTxt("Validation error: " + args.Message);
            }
        }

        /// <summary>
        /// Returns a new document holding an XML declaration followed by a deep copy of the given
        /// root. Anything outside the root in the input, such as comments, processing instructions
        /// or its own declaration, is not carried over.
        /// </summary>
        private XmlDocument XmlDok(XmlDocument oDocument)
        {
            XmlDocument oRetDocument = new XmlDocument();
            XmlDeclaration declaration = oRetDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The new document is still empty, so root is null; InsertBefore with a null reference
            // node appends, which makes the declaration the first child.
            XmlElement root = oRetDocument.DocumentElement;
            oRetDocument.InsertBefore(declaration, root);

            // Nodes from another XmlDocument cannot be appended directly, so the root is imported
            // first; true copies the whole subtree.
            XmlNode nodiStart = oRetDocument.ImportNode(oDocument.DocumentElement, true);
            oRetDocument.AppendChild(nodiStart);

            return oRetDocument;
        }

        /// <summary>
        /// Wraps a deep copy of the input's root in soapenv:Envelope holding an empty Header
        /// followed by Body, all three in the SOAP 1.1 envelope namespace. Header is appended
        /// before Body because the envelope requires that order.
        /// </summary>
        private XmlDocument Envelope(XmlDocument oDocument)
        {
            String cNsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
            String cPrefix = "soapenv";
            XmlDocument oDocRet = new XmlDocument();
            XmlElement oPadre = oDocRet.CreateElement(cPrefix, "Envelope", cNsSoap);
            XmlElement oHeader = oDocRet.CreateElement(cPrefix, "Header", cNsSoap);
            oPadre.AppendChild(oHeader);
            XmlElement oPadreBody = oDocRet.CreateElement(cPrefix, "Body", cNsSoap);
            XmlNode nodoStart = oDocRet.ImportNode(oDocument.DocumentElement, true);
            oPadreBody.AppendChild(nodoStart);

            oPadre.AppendChild(oPadreBody);

            oDocRet.AppendChild(oPadre);

            return oDocRet;
        }

        /// <summary>
        /// Builds the document-list request body by hand with no SOAP wrapping: an outer
        /// GetDocumentList element in the first namespace under prefix urn, then Document and all
        /// its descendants in the second namespace under prefix urn1. The message Id is DS followed
        /// by the same 18-digit clock stamp that GenerateFromPko uses.
        /// </summary>
        private XmlDocument GetDocumentList1()
        {
            /*
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><GetDocumentList xmlns="urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01"><Document xmlns="urn:ca:std:ccs:tech:xsd:rpts.001.001.02"><GetRptLst><MsgId><Id>DS1234567890</Id></MsgId><RptLstQryDef><RptLstCrit><NewCrit><SchCrit><RptValDt><DtSch><FrDt>2018-01-01</FrDt><ToDt>2018-01-31</ToDt></DtSch></RptValDt></SchCrit></NewCrit></RptLstCrit></RptLstQryDef></GetRptLst></Document></GetDocumentList></soap:Body></soap:Envelope>
            */
            string cNameSpace = "urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01";
            string cPrefix = "urn";
            XmlDocument oDoRet = new XmlDocument();
            XmlElement oPadre = oDoRet.CreateElement(cPrefix, "GetDocumentList", cNameSpace);
            // Switching cNameSpace and cPrefix after the outer element means every later
            // CreateElement uses the second namespace, while the outer element keeps the first.
            cNameSpace = "urn:ca:std:ccs:tech:xsd:rpts.001.001.02";
            cPrefix = "urn1";
            XmlElement oDocument = oDoRet.CreateElement(cPrefix, "Document", cNameSpace);
            XmlElement oStatement = oDoRet.CreateElement(cPrefix, "GetRptLst", cNameSpace);
            XmlElement oId = oDoRet.CreateElement(cPrefix, "MsgId", cNameSpace);
            XmlElement oIdTxt = oDoRet.CreateElement(cPrefix, "Id", cNameSpace);
            oIdTxt.InnerText = "DS" + System.DateTime.Now.ToString("yyyyMMddhhmmssffff");
            oId.AppendChild(oIdTxt);
            // MsgId is appended to GetRptLst before RptLstQryDef; append order is document order,
            // which a sequence in the schema checks.
            oStatement.AppendChild(oId);
            XmlElement oQryDef = oDoRet.CreateElement(cPrefix, "RptLstQryDef", cNameSpace);
            XmlElement oRptLstCrit = oDoRet.CreateElement(cPrefix, "RptLstCrit", cNameSpace);
            XmlElement oNewCrit = oDoRet.CreateElement(cPrefix, "NewCrit", cNameSpace);
            XmlElement oSchCrit = oDoRet.CreateElement(cPrefix, "SchCrit", cNameSpace);
            XmlElement oRptValDt = oDoRet.CreateElement(cPrefix, "RptValDt", cNameSpace);
            XmlElement oDtSch = oDoRet.CreateElement(cPrefix, "DtSch", cNameSpace);
            XmlElement oFrDt = oDoRet.CreateElement(cPrefix, "FrDt", cNameSpace);
            oFrDt.InnerText = "2018-01-01";
            oDtSch.AppendChild(oFrDt);
            XmlElement oToDt = oDoRet.CreateElement(cPrefix, "ToDt", cNameSpace);
            oToDt.InnerText = "2018-01-31";
            oDtSch.AppendChild(oToDt);
            oRptValDt.AppendChild(oDtSch);
            oSchCrit.AppendChild(oRptValDt);
            oNewCrit.AppendChild(oSchCrit);
            oRptLstCrit.AppendChild(oNewCrit);
            oQryDef.AppendChild(oRptLstCrit);
            oStatement.AppendChild(oQryDef);
            oDocument.AppendChild(oStatement);
            oPadre.AppendChild(oDocument);
            oDoRet.AppendChild(oPadre);
            return oDoRet;
        }

        /// <summary>
        /// Builds the same tree as GetDocumentList1, but every element is created without a
        /// namespace and the Id is the bare 18-digit stamp without a DS prefix.
        /// </summary>
        private XmlDocument GetDocumentList()
        {
            /*
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">
              <soap:Body>
                <GetDocumentList xmlns="urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01">
                  <Document xmlns="urn:ca:std:ccs:tech:xsd:rpts.001.001.02">
                    <GetRptLst>
                      <MsgId>
                        <Id>DS1234567890</Id>
                      </MsgId>
                      <RptLstQryDef>
                        <RptLstCrit>
                          <NewCrit>
                            <SchCrit>
                              <RptValDt>
                                <DtSch>
                                  <FrDt>2018-01-01</FrDt>
                                  <ToDt>2018-01-31</ToDt>
                                </DtSch>
                              </RptValDt>
                            </SchCrit>
                          </NewCrit>
                        </RptLstCrit>
                      </RptLstQryDef>
                    </GetRptLst>
                  </Document>
                </GetDocumentList>
              </soap:Body>
            </soap:Envelope>
            */
            XmlDocument oDoRet = new XmlDocument();
            XmlElement oPadre = oDoRet.CreateElement("GetDocumentList");
            XmlElement oDocument = oDoRet.CreateElement("Document");
            XmlElement oStatement = oDoRet.CreateElement("GetRptLst");
            XmlElement oId = oDoRet.CreateElement("MsgId");
            XmlElement oIdTxt = oDoRet.CreateElement("Id");
            oIdTxt.InnerText = System.DateTime.Now.ToString("yyyyMMddhhmmssffff");
            oId.AppendChild(oIdTxt);
            oStatement.AppendChild(oId);
            XmlElement oQryDef = oDoRet.CreateElement("RptLstQryDef");
            XmlElement oRptLstCrit = oDoRet.CreateElement("RptLstCrit");
            XmlElement oNewCrit = oDoRet.CreateElement("NewCrit");
            XmlElement oSchCrit = oDoRet.CreateElement("SchCrit");
            XmlElement oRptValDt = oDoRet.CreateElement("RptValDt");
            XmlElement oDtSch = oDoRet.CreateElement("DtSch");
            XmlElement oFrDt = oDoRet.CreateElement("FrDt");
            oFrDt.InnerText = "2018-01-01";
            oDtSch.AppendChild(oFrDt);
            XmlElement oToDt = oDoRet.CreateElement("ToDt");
            oToDt.InnerText = "2018-01-31";
            oDtSch.AppendChild(oToDt);
            oRptValDt.AppendChild(oDtSch);
            oSchCrit.AppendChild(oRptValDt);
            oNewCrit.AppendChild(oSchCrit);
            oRptLstCrit.AppendChild(oNewCrit);
            oQryDef.AppendChild(oRptLstCrit);
            oStatement.AppendChild(oQryDef);
            oDocument.AppendChild(oStatement);
            oPadre.AppendChild(oDocument);
            oDoRet.AppendChild(oPadre);
            // These two xmlns attributes are set as ordinary attributes on the root after the tree
            // is built; they add the urn and urn1 prefix declarations to the output, while every
            // element keeps the empty namespace it was created with.
            oDoRet.DocumentElement.SetAttribute("xmlns:urn", "ca:std:ccs:pekao:tech:wsdl:ws.001.01");
            oDoRet.DocumentElement.SetAttribute("xmlns:urn1", "ca:std:ccs:tech:xsd:rpts.001.001.02");
            return oDoRet;
        }

        /// <summary>
        /// Builds a statement request body in the style of GetDocumentList1: GetStatement in the
        /// first namespace under prefix urn, then Document, GetStmt and all descendants in the
        /// statement namespace under prefix urn1. The message Id is GS followed by the 18-digit
        /// clock stamp.
        /// </summary>
        private XmlDocument GetStatement()
        {
/*
<soa:Envelope xmlns:soa="http://schemas.xmlsoap.org/soap/envelope/">
<soa:Body>
<Document xmlns="urn:ca:std:ccs:tech:xsd:cmrq.002.001.02">
  <GetStmt>
    <MsgId>
      <Id> DS1234567890 </Id> 
    </MsgId>
    <StmtQryDef>
      <StmtCrit>
        <NewCrit>
          <SchCrit>
            <AcctId>
              <EQ>
                <IBAN>PL_NRB_632_RACHUNKU</IBAN>
              </EQ>
            </AcctId>
            <StmtValDt>
              <DtSch>
                <Year>2017</Year>
                <Month>3</Month>
              </DtSch>
            </StmtValDt>
            <StmtId>
              <EQ>68</EQ>
            </StmtId>
            <StmtFrmt>XML</StmtFrmt>
          </SchCrit>
        </NewCrit>
      </StmtCrit>
    </StmtQryDef>
  </GetStmt>
</Document>
</soa:Body>
</soa:Envelope>
*/
            string cNameSpace = "urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01";
            string cPrefix = "urn";
            XmlDocument oDoRet = new XmlDocument();
            XmlElement oPadre = oDoRet.CreateElement(cPrefix, "GetStatement", cNameSpace);
            
            cNameSpace = "urn:ca:std:ccs:tech:xsd:cmrq.002.001.02";
            cPrefix = "urn1";
            XmlElement oDocument = oDoRet.CreateElement(cPrefix, "Document", cNameSpace);
            XmlElement oStatement = oDoRet.CreateElement(cPrefix, "GetStmt", cNameSpace);
            XmlElement oId = oDoRet.CreateElement(cPrefix, "MsgId", cNameSpace);
            XmlElement oIdTxt = oDoRet.CreateElement(cPrefix, "Id", cNameSpace);
            oIdTxt.InnerText = "GS" + System.DateTime.Now.ToString("yyyyMMddhhmmssffff");
            oId.AppendChild(oIdTxt);
            oStatement.AppendChild(oId);

            XmlElement oQryDef = oDoRet.CreateElement(cPrefix, "StmtQryDef", cNameSpace);
            XmlElement oStmtCrit = oDoRet.CreateElement(cPrefix, "StmtCrit", cNameSpace);
            XmlElement oNewCrit = oDoRet.CreateElement(cPrefix, "NewCrit", cNameSpace);
            // SchCrit receives AcctId, StmtValDt, StmtId and StmtFrmt in that order below; the
            // date search holds only a Year element.
            XmlElement oSchCrit = oDoRet.CreateElement(cPrefix, "SchCrit", cNameSpace);
            XmlElement oAcctId = oDoRet.CreateElement(cPrefix, "AcctId", cNameSpace);
            XmlElement oEQ = oDoRet.CreateElement(cPrefix, "EQ", cNameSpace);
            XmlElement oIBAN = oDoRet.CreateElement(cPrefix, "IBAN", cNameSpace); 
            oIBAN.InnerText = "PL12345678901234567890123456";
            oEQ.AppendChild(oIBAN);
            oAcctId.AppendChild(oEQ);
            oSchCrit.AppendChild(oAcctId);

            XmlElement oStmtValDt = oDoRet.CreateElement(cPrefix, "StmtValDt", cNameSpace);
            XmlElement oDtSch = oDoRet.CreateElement(cPrefix, "DtSch", cNameSpace);
            XmlElement oYear = oDoRet.CreateElement(cPrefix, "Year", cNameSpace);
            oYear.InnerText = "2018";
            oDtSch.AppendChild(oYear);
            oStmtValDt.AppendChild(oDtSch);
            oSchCrit.AppendChild(oStmtValDt);

            XmlElement oStmtId = oDoRet.CreateElement(cPrefix, "StmtId", cNameSpace);
            XmlElement oStmtIdEQ = oDoRet.CreateElement(cPrefix, "EQ", cNameSpace);
            oStmtIdEQ.InnerText = "139";
            oStmtId.AppendChild(oStmtIdEQ);
            oSchCrit.AppendChild(oStmtId);

            XmlElement oStmtFrmt = oDoRet.CreateElement(cPrefix, "StmtFrmt", cNameSpace);
            oStmtFrmt.InnerText = "XML";
            oSchCrit.AppendChild(oStmtFrmt);


            oNewCrit.AppendChild(oSchCrit);
            oStmtCrit.AppendChild(oNewCrit);
            oQryDef.AppendChild(oStmtCrit);
            oStatement.AppendChild(oQryDef);
            oDocument.AppendChild(oStatement);
            oPadre.AppendChild(oDocument);
            oDoRet.AppendChild(oPadre);
            return oDoRet;
        }

        /// <summary>
        /// Posts cEnv as the body of one HTTP request to cAdres and returns the whole response body
        /// as a string. cAction, when not empty, goes into the SOAPAction header exactly as given,
        /// without added quotes. Both timeouts are 100000 ms, that is 100 seconds. GetResponse
        /// throws WebException for HTTP error statuses, so a SOAP fault sent with status 500
        /// arrives as an exception, not as the return value.
        /// </summary>
        public string SendSoap(string cAdres, string cAction, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string cEnv)
        {
            // Runs first so the protocol list and certificate callback are in place before this
            // request connects; both are static and stay set for the whole process.
            IgnoreBadCertificates();

            System.Net.HttpWebRequest req2 = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(cAdres);
            if (!string.IsNullOrEmpty(cAction))
            {
                req2.Headers.Add("SOAPAction", cAction);
            }
            req2.ContentType = "text/xml; charset=\"utf-8\"";
            req2.Accept = "text/xml";
            req2.Method = "POST";
            req2.Timeout = 100000;
            req2.ReadWriteTimeout = 100000;
            req2.ClientCertificates.Add(cert);

            using (System.IO.Stream stm = req2.GetRequestStream())
            {
                // StreamWriter defaults to UTF-8 without a byte order mark, matching the charset
                // in ContentType. Disposing it also closes the request stream, which has to happen
                // before GetResponse.
                using (System.IO.StreamWriter stmw = new System.IO.StreamWriter(stm))
                {
                    stmw.Write(cEnv);
                }
            }

            var response2 = req2.GetResponse();
            string responseData2 = GetResponseDataFromStream(response2.GetResponseStream());
            return responseData2;
        }

        #region IgnoreBadCertificates
        /// <summary>
        /// Sets static ServicePointManager state: allows TLS 1.0, 1.1 and 1.2, and installs
        /// AcceptAllCertifications as the server certificate check. Calling it again just reassigns
        /// the same values.
        /// </summary>
        public static void IgnoreBadCertificates()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;
        }

        /// <summary>
        /// Returns true only when the platform reported no SSL policy errors, so a server
        /// certificate with a name mismatch or an untrusted chain still makes the connection fail.
        /// </summary>
        private static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Reads the stream to its end as text; StreamReader defaults to UTF-8 and switches
        /// encoding if the stream starts with a byte order mark.
        /// </summary>
        private static string GetResponseDataFromStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        #endregion
    }
}
