/*
 * Defines a WCF client for the VAT status check service: a service contract with the single
 * SprawdzNIP operation, unwrapped message contracts carrying the tax number out and a result code
 * and message back, and a ClientBase subclass that forwards the call to its channel. The
 * XmlSerializer format and the shared namespace constant fix the element names and namespace on
 * the wire.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace XadesXml.SprawdzVat
{
    public static class Usluga
    {
        public const string Ns = "http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01";
    }

    /// <summary>
    /// Klient usługi MF "Sprawdź status VAT" (WeryfikacjaVAT.SprawdzNIP).
    /// </summary>
    [ServiceContract(Namespace = Usluga.Ns, ConfigurationName = "WeryfikacjaVAT")]
    public interface WeryfikacjaVAT
    {
        [OperationContract(Action = Usluga.Ns + "/SprawdzNIP")]
        [XmlSerializerFormat]
        SprawdzNIPOdpowiedz SprawdzNIP(SprawdzNIPZapytanie request);
    }

    /// <summary>
    /// Unwrapped, so the NIP element sits directly in the SOAP body rather than inside an operation
    /// wrapper element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class SprawdzNIPZapytanie
    {
        [MessageBodyMember(Namespace = Usluga.Ns), XmlElement(Namespace = Usluga.Ns)]
        public string NIP;

        public SprawdzNIPZapytanie()
        {
        }

        public SprawdzNIPZapytanie(string NIP)
        {
            this.NIP = NIP;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class SprawdzNIPOdpowiedz
    {
        [MessageBodyMember(Namespace = Usluga.Ns), XmlElement(Namespace = Usluga.Ns)]
        public TWynikWeryfikacjiVAT WynikOperacji;
    }

    [XmlType(Namespace = Usluga.Ns)]
    public class TWynikWeryfikacjiVAT
    {
        public string Kod;
        public string Komunikat;
    }

    public class WeryfikacjaVATClient : ClientBase<WeryfikacjaVAT>, WeryfikacjaVAT
    {
        /// <summary>
        /// The binding and endpoint address come from the caller instead of the configuration file.
        /// </summary>
        public WeryfikacjaVATClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public SprawdzNIPOdpowiedz SprawdzNIP(SprawdzNIPZapytanie request)
        {
            return Channel.SprawdzNIP(request);
        }
    }
}
