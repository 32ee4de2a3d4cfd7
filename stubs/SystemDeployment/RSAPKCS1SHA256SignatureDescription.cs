// Stand-in for System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription, which
// Mono's System.Deployment lacks; compiled into the programs that use it.
using System.Security.Cryptography;

namespace System.Deployment.Internal.CodeSigning
{
	/// <summary>RSA PKCS#1 v1.5 signature with SHA-256 (xmldsig-more#rsa-sha256).</summary>
	public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
	{
		public RSAPKCS1SHA256SignatureDescription()
		{
			KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
			DigestAlgorithm = typeof(SHA256Managed).FullName;
			FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
			DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			RSAPKCS1SignatureDeformatter oDef = new RSAPKCS1SignatureDeformatter(key);
			oDef.SetHashAlgorithm("SHA256");
			return oDef;
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			RSAPKCS1SignatureFormatter oFor = new RSAPKCS1SignatureFormatter(key);
			oFor.SetHashAlgorithm("SHA256");
			return oFor;
		}
	}
}
