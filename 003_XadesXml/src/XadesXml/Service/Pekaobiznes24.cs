/*
 * Calls the bank's SOAP web service through the standard ASMX client base: a document-list query
 * and a statement query, each sending one request object and getting back one response object
 * whose Document field holds the reply as a string. The request classes below form nested chains
 * that the XML serializer turns into element trees, so each field name becomes an element name in
 * the message. Both calls share one namespace constant for the binding, the SOAP action names and
 * the root request and response elements.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace XadesXml.pl.pekaobiznes24.www
{
    /// <summary>
    /// Klient ASMX usługi bankowej pekao-ccs/ccs00101: lista dokumentów i wyciąg.
    /// </summary>
    [WebServiceBinding(Name = "ccs00101", Namespace = pekaoccs00101.Ns)]
    public class pekaoccs00101 : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used as the prefix of both action names and as the namespace of the request and response
        /// root elements, so changing it moves all of them together.
        /// </summary>
        public const string Ns = "http://www.pekaobiznes24.pl/pekao-ccs/ccs00101";

        public pekaoccs00101()
        {
            // Default endpoint; a caller can assign another Url before calling either method.
            Url = "https://www.pekaobiznes24.pl/pekao-ccs/ccs00101";
        }

        [SoapDocumentMethod(Ns + "/GetDocumentList", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DocumentListResponse", Namespace = Ns)]
        public DocumentListResponse GetDocumentList([XmlElement(Namespace = Ns)] DocumentListRequest DocumentListRequest)
        {
            // Invoke finds the serialization metadata by this method name, writes the single
            // request object as a bare literal body element and returns an array whose first item
            // is the deserialized response.
            return (DocumentListResponse)Invoke("GetDocumentList", new object[] { DocumentListRequest })[0];
        }

        [SoapDocumentMethod(Ns + "/GetStatement", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("StatementResponse", Namespace = Ns)]
        public StatementResponse GetStatement([XmlElement(Namespace = Ns)] StatementRequest StatementRequest)
        {
            return (StatementResponse)Invoke("GetStatement", new object[] { StatementRequest })[0];
        }
    }

    /// <summary>
    /// Each class wraps the next one level down, so the request body nests Document, GetRptLst,
    /// MsgId and RptLstQryDef in that order.
    /// </summary>
    public class DocumentListRequest { public Document14 Document; }
    public class Document14 { public GetDocumentList GetRptLst; }
    public class GetDocumentList { public MessageIdentification4 MsgId; public DocumentListQueryDefinition RptLstQryDef; }
    public class MessageIdentification4 { public string Id; }
    public class DocumentListQueryDefinition { public ReportListCriteria RptLstCrit; }
    public class ReportListCriteria { public NewCriteria2 NewCrit; }
    public class NewCriteria2 { public SearchCriteria2 SchCrit; }
    public class SearchCriteria2 { public ReportValDate RptValDt; }
    public class ReportValDate { public DatePeriodDetails7 DtSch; }
    /// <summary>
    /// DataType date makes the serializer write only the day part of each bound, dropping the time
    /// of day.
    /// </summary>
    public class DatePeriodDetails7 { [XmlElement(DataType = "date")] public DateTime FrDt; [XmlElement(DataType = "date")] public DateTime ToDt; }
    public class DocumentListResponse { public string Document; }

    public class StatementRequest { public Document2 Document; }
    public class Document2 { public GetStatement GetStmt; }
    public class GetStatement { public MessageIdentyfication1 MsgId; public StatementQueryDefinition StmtQryDef; }
    public class MessageIdentyfication1 { public string Id; }
    public class StatementQueryDefinition { public StatementCriteria StmtCrit; }
    public class StatementCriteria { public NewCriteria1 NewCrit; }
    public class NewCriteria1 { public SearchCriteria1 SchCrit; }
    public class SearchCriteria1 { public AccountIdentification1 AcctId; public StatementValueSearch StmtValDt; public StatementId StmtId; public StatementFormat StmtFrmt; }
    public class AccountIdentification1 { public AccountIdentification3Choice1 EQ; }
    public class AccountIdentification3Choice1 { public string Item; }
    public class StatementValueSearch { public DatePeriodDetails2 DtSch; }
    public class DatePeriodDetails2 { public string Item; }
    public class StatementId { public string EQ; }
    /// <summary>
    /// Written by member name, so the StmtFrmt element carries the text XML or PDF.
    /// </summary>
    public enum StatementFormat { XML, PDF }
    public class StatementResponse { public string Document; }
}
