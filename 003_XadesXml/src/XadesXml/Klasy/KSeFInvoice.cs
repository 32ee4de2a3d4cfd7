/*
 * Holders for an invoice submission result and its status: KSeFInvoice and KSeFInvStatus share the
 * same five fields, and KSeFInvStatus adds invoiceStatus with an invoice number, a second
 * reference number and an acquisition timestamp. Timestamps stay strings.
 */
namespace XadesXml.Klasy
{
    public class KSeFInvoice
    {
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }
        /// <summary>
        /// An int, so it reads 0 when no value was ever assigned.
        /// </summary>
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string elementReferenceNumber { get; set; }

        public KSeFInvoice()
        {
        }
    }

    public class KSeFInvStatus
    {
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string elementReferenceNumber { get; set; }
        public KSeFInvoiceKSef invoiceStatus { get; set; }

        public KSeFInvStatus()
        {
        }
    }

    public class KSeFInvoiceKSef
    {
        public string invoiceNumber { get; set; }
        public string ksefReferenceNumber { get; set; }
        public string acquisitionTimestamp { get; set; }

        public KSeFInvoiceKSef()
        {
        }
    }
}
