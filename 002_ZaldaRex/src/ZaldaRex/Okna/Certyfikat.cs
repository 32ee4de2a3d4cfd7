using System.Security.Cryptography.X509Certificates;

namespace ZaldaRex.Okna
{
    /// <summary>
    /// Pozycja listy certyfikatów: certyfikat z magazynu albo karta (UsbKey).
    /// </summary>
    public class Certyfikat
    {
        public bool UsbKey;
        public Chilkat.Cert CertUsb;
        public X509Certificate2 x509Cert;

        public Certyfikat(X509Certificate2 cert)
        {
            x509Cert = cert;
        }

        public Certyfikat(bool usbKey)
        {
            UsbKey = usbKey;
        }
    }
}
