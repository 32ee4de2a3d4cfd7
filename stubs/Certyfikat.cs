// Shared by the stand-ins that need a certificate of their own (stubs/EDokumenty, stubs/Ksef):
// an RSA 2048 key pair and its self-signed certificate, made with BouncyCastle.
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Zastepniki
{
	static class Certyfikat
	{
		/// <summary>A new key pair (oPara) and its self-signed certificate (DER) named cNazwa, valid for nLat years.</summary>
		public static byte[] Nowy(string cNazwa, int nLat, out AsymmetricCipherKeyPair oPara)
		{
			RsaKeyPairGenerator oGen = new RsaKeyPairGenerator();
			oGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
			oPara = oGen.GenerateKeyPair();
			X509V3CertificateGenerator oCert = new X509V3CertificateGenerator();
			X509Name oNazwa = new X509Name(cNazwa);
			oCert.SetSerialNumber(BigInteger.One);
			oCert.SetIssuerDN(oNazwa);
			oCert.SetSubjectDN(oNazwa);
			oCert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			oCert.SetNotAfter(DateTime.UtcNow.AddYears(nLat));
			oCert.SetPublicKey(oPara.Public);
			return oCert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", oPara.Private)).GetEncoded();
		}
	}
}
