/*
 * Creates XAdES-BES XML signatures with the Microsoft.Xades library, using the RSA private key of
 * an X509 certificate. signXadesOutBes returns a document whose root is the Signature element
 * itself, covering whatever cReference points at. signXadesBes loads the given XML, signs the
 * whole document and appends the Signature as the last child of its root. Both methods build one
 * Reference with id r-id-1, which the DataObjectFormat points back to, and a QualifyingProperties
 * block that targets the Signature id signId. When SHA-256 is requested, signXadesBes registers
 * the RSA-SHA256 description and may reopen the key through UpgradeCsp before signing.
 */
using Microsoft.Xades;
using SignEmb;
using System;
using System.Deployment.Internal.CodeSigning;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;

namespace XadesXml
{
    /// <summary>
    /// Holds no fields; the only effect that outlives a call is the process-wide CryptoConfig
    /// registration made by signXadesBes.
    /// </summary>
    static public class SignBes
    {
        /// <summary>
        /// Signs the target named by cReference and returns the Signature element as a document of
        /// its own, using a SHA-1 digest of the certificate.
        /// </summary>
        public static XmlDocument signXadesOutBes(string cXml, X509Certificate2 Certificate, SignEmb.XadesFormat format, string cReference)
        {
            XmlDocument cXmlSigned = new XmlDocument();
            // Whitespace is kept so that loading the signed text does not reflow it; whitespace
            // changes inside signed content would change digests and break verification.
            cXmlSigned.PreserveWhitespace = true;
                
            XmlDsigEnvelopedSignatureTransform signatureTransform = new XmlDsigEnvelopedSignatureTransform();
            
            /////////////////////////
            //Hash and sign the Xml//
            /////////////////////////
            Reference reference = new Reference();
            // The certificate's key must be a CSP-backed RSA key; any other key type makes this
            // explicit cast throw InvalidCastException.
            System.Security.Cryptography.RSACryptoServiceProvider key = (System.Security.Cryptography.RSACryptoServiceProvider)Certificate.PrivateKey;
            Microsoft.Xades.XadesSignedXml document = new Microsoft.Xades.XadesSignedXml();

            // Stays empty unless the certificate branch below replaces it with signId.
            document.Signature.Id = "";

            //Podpis dla danych wskazanych w referencji
            reference.Uri = cReference;
            // Id wskazywany przez DataObjectFormat (#r-id-1)
            reference.Id = "r-id-1";

            // Add a transform to remove whitespace and comments.
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            // Transforms run in the order added: canonicalization first, then removal of the
            // enveloped signature.
            reference.AddTransform(transform);
            // Add another transform that excludes the enveloped signature from the digest.
            XmlDsigEnvelopedSignatureTransform trans2 = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(trans2);
            
            // The reference has to be in SignedInfo before ComputeSignature, which digests each
            // reference as it stands at that point.
            document.AddReference(reference);
            
            if (Certificate != null)
            {
                document.SigningKey = key;
                
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(Certificate));
                keyInfo.AddClause(new RSAKeyValue(key));
                document.KeyInfo = keyInfo;
                // Must be set before the Target below is built from it, or the qualifying
                // properties would point at an empty id.
                document.Signature.Id = "signId";

                ////////////////////////////////
                ///Add Xades Bes XadesObject////
                ////////////////////////////////
                Microsoft.Xades.XadesObject xadesObject = new Microsoft.Xades.XadesObject();
                xadesObject.Id = "objectId";
                Microsoft.Xades.Cert cert = new Microsoft.Xades.Cert();
                cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
                // X509Certificate2.SerialNumber is a hex string, and it is stored here unchanged.
                cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;
                HashAlgorithm hashAlgorithm = new SHA1CryptoServiceProvider();
                cert.CertDigest.DigestValue = hashAlgorithm.ComputeHash(Certificate.RawData);
                // The URI names the hash used on the line above; the two must change together.
                cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
                
                xadesObject.QualifyingProperties.Target = "#" + document.Signature.Id;
                // Local time at signing; it sits inside SignedProperties, so it is covered by the
                // signature.
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = false;
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);
                
                //Treść będzie typu text/xml
                Microsoft.Xades.DataObjectFormat dataObject = new Microsoft.Xades.DataObjectFormat();
                // Must match reference.Id set earlier, or the format no longer refers to the
                // signed data.
                dataObject.ObjectReferenceAttribute = "#r-id-1";
                dataObject.MimeType = "text/xml";
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(dataObject);

                // Added before ComputeSignature so the qualifying properties are part of the
                // signature being computed.
                document.AddXadesObject(xadesObject);

                document.ComputeSignature();
                XmlElement signature = document.GetXml();
                XmlDocument doc1 = new XmlDocument();
                doc1.AppendChild(doc1.CreateElement("Envelope"));
                doc1.DocumentElement.AppendChild(doc1.ImportNode(signature, true));

                try
                {
                    // If loading fails, a message box is shown and the empty document created at
                    // the start is returned.
                    cXmlSigned.LoadXml(signature.OuterXml);
                }
                catch (Exception cErr)
                {
                    MessageBox.Show("Wystąpił błąd ładowania dokumentu Xml.", "Błąd podpisu");
                }
            }

            return cXmlSigned;
        }
        /// <summary>
        /// Builds an enveloped signature over the whole of cXml. lSha256 switches both the
        /// signature method and the certificate digest to SHA-256, and lParseHex stores the
        /// certificate serial in decimal rather than hex.
        /// </summary>
        public static XmlDocument signXadesBes(string cXml, X509Certificate2 Certificate,bool lSha256,bool lParseHex)
        {
            XmlDocument cXmlSigned = new XmlDocument();
            cXmlSigned.PreserveWhitespace = true;

            XmlDsigEnvelopedSignatureTransform signatureTransform = new XmlDsigEnvelopedSignatureTransform();
            /////////////////////////
            //Hash and sign the Xml//
            /////////////////////////
            Reference reference = new Reference();
            System.Security.Cryptography.RSACryptoServiceProvider key = (System.Security.Cryptography.RSACryptoServiceProvider)Certificate.PrivateKey;
            XmlDocument xml = new XmlDocument();
            xml.PreserveWhitespace = true;
            // Malformed input throws XmlException here, before any signing, and is not caught in
            // this method.
            xml.LoadXml(cXml);
            // Binding the signer to xml lets the empty-URI reference resolve to this document.
            Microsoft.Xades.XadesSignedXml document = new Microsoft.Xades.XadesSignedXml(xml);
            // The chained assignment empties both values; an empty Uri selects the whole document,
            // from which the enveloped transform then removes the signature.
            document.Signature.Id = reference.Uri = "";
            // Id wskazywany przez DataObjectFormat (#r-id-1)
            reference.Id = "r-id-1";

            // Add a transform to remove whitespace and comments.
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            reference.AddTransform(transform);
            // Add another transform that excludes the enveloped signature from the digest.
            XmlDsigEnvelopedSignatureTransform trans2 = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(trans2);
            
            document.AddReference(reference);
            if (Certificate != null)
            {
                if (lSha256)
                {
                    // Maps the rsa-sha256 URI to a signature description so SignedXml can compute
                    // it; the registration stays in effect for the rest of the process.
                    CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                    // A key held by a provider without SHA-256 is reopened through provider type
                    // 24; where that container cannot be reopened, the key stays as it is.
                    try
                    {
                        key = UpgradeCsp(key);
                    }
                    catch (CryptographicException)
                    {
                    }
                }
                // Assigned after the possible upgrade, so the reopened key both signs and supplies
                // the public key written into RSAKeyValue.
                document.SigningKey = key;
                if (lSha256)
                {
                    // Without this URI the SHA-256 description registered above would go unused.
                    document.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                }
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(Certificate));
                keyInfo.AddClause(new RSAKeyValue(key));
                document.KeyInfo = keyInfo;
                document.Signature.Id = "signId";

                ////////////////////////////////
                ///Add Xades Bes XadesObject////
                ////////////////////////////////
                Microsoft.Xades.XadesObject xadesObject = new Microsoft.Xades.XadesObject();
                xadesObject.Id = "objectId";
                Microsoft.Xades.Cert cert = new Microsoft.Xades.Cert();
                cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
                if (lParseHex)
                {
                    // Parses the hex serial as a number and writes it back in decimal; for example
                    // "0A1B" becomes 2587.
                    BigInteger ikInt = BigInteger.Parse(Certificate.SerialNumber, System.Globalization.NumberStyles.HexNumber);                
                    cert.IssuerSerial.X509SerialNumber = ikInt.ToString();
                }
                else
                {
                    cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;
                }
                // Chosen by the same flag as the DigestMethod URI below, keeping the digest and
                // its declared algorithm in step.
                HashAlgorithm hashAlgorithm = lSha256 ? (HashAlgorithm)new SHA256CryptoServiceProvider() : new SHA1CryptoServiceProvider();
                cert.CertDigest.DigestValue = hashAlgorithm.ComputeHash(Certificate.RawData);
                if (lSha256)
                {
                    cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2001/04/xmlenc#sha256";
                }
                else
                {
                    cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
                }
                
                // Resolves to "#signId", the id given to the Signature just above.
                xadesObject.QualifyingProperties.Target = "#" + document.Signature.Id;
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = false;
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

                //Treść będzie typu text/xml
                Microsoft.Xades.DataObjectFormat dataObject = new Microsoft.Xades.DataObjectFormat();
                dataObject.ObjectReferenceAttribute = "#r-id-1";
                dataObject.MimeType = "text/xml";
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(dataObject);

                document.AddXadesObject(xadesObject);

                document.ComputeSignature();
                XmlElement signature = document.GetXml();
                XmlDocument doc1 = new XmlDocument();
                doc1.AppendChild(doc1.CreateElement("Envelope"));
                doc1.DocumentElement.AppendChild(doc1.ImportNode(signature, true));
                // Appending after signing keeps the digest valid, because the enveloped transform
                // strips this element again when the reference is verified.
                xml.DocumentElement.AppendChild(xml.ImportNode(signature, true));
                try
                {
                    // The result is a fresh, whitespace-preserving copy parsed from the serialized
                    // signed document.
                    cXmlSigned.LoadXml(xml.OuterXml);
                }
                catch (Exception cErr)
                {
                    MessageBox.Show("Wystąpił błąd ładowania dokumentu Xml.", "Błąd podpisu");
                }
            }

            return cXmlSigned;
        }

        #region Upgrades CSP
        /// <summary>
        /// Reopens the same key container under provider type 24. UseExistingKey makes this throw
        /// CryptographicException when the container cannot be opened, rather than create a new
        /// key; the caller catches that and keeps the original key.
        /// </summary>
        static RSACryptoServiceProvider UpgradeCsp(RSACryptoServiceProvider currentKey)
        {
            CspKeyContainerInfo currentInfo = currentKey.CspKeyContainerInfo;
            CspParameters csp = new CspParameters(24);
            csp.KeyContainerName = currentInfo.KeyContainerName;
            // Keeps the same key slot of the container, so the key that is reopened is the one the
            // certificate holds.
            csp.KeyNumber = (int)currentInfo.KeyNumber;
            csp.Flags = CspProviderFlags.UseExistingKey;
            if (currentInfo.MachineKeyStore)
            {
                // Without this flag the lookup would search the user store and miss a
                // machine-level container.
                csp.Flags |= CspProviderFlags.UseMachineKeyStore;
            }
            if (currentInfo.ProviderType == 24)
            {
                // The name is copied only when the provider is already of type 24; otherwise it is
                // left unset and the default provider of that type is used.
                csp.ProviderName = currentInfo.ProviderName;
            }
            return new RSACryptoServiceProvider(csp);
        }
        #endregion
    }
}
