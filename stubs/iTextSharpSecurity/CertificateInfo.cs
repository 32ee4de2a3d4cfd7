// Stand-in for iTextSharp 5's CertificateInfo (iTextSharp.LGPLv2.Core has the same reading in PdfPkcs7).
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
	public static class CertificateInfo
	{
		public class X509Name : PdfPkcs7.X509Name
		{
			public X509Name(Asn1Sequence seq) : base(seq) { }
		}

		public static X509Name GetSubjectFields(X509Certificate cert)
		{
			return new X509Name((Asn1Sequence)Asn1Object.FromByteArray(cert.SubjectDN.GetEncoded()));
		}
	}
}
