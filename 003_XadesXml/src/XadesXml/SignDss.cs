/*
 * Builds enveloped XAdES signatures over XML text with Microsoft.Xades and
 * System.Security.Cryptography.Xml. SignXmlRef is the caller-facing wrapper: it updates status
 * text and signs with the XadesSpr format. It turns an empty result or an exception into false
 * plus LastMessage. Both signing methods follow one pipeline: load with whitespace kept, then add
 * a whole-document reference whose transforms and digest depend on the format. Next they attach
 * the certificate and qualifying properties through AddSignedSignatureProper, compute the
 * signature and append it to the root. CreateXPathTransformNs supplies the transform that keeps
 * ds:Signature out of the digest. AnalyzePath logs which nodes an XPath expression selects.
 */
using Microsoft.Xades;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using SignEmb;
using System.Numerics;
using System.Security.Cryptography.Xml;
using System.Deployment.Internal.CodeSigning;

namespace XadesXml {
/// <summary>
/// Builds XAdES signatures over XML documents with Microsoft.Xades. LastMessage keeps the last error
/// text set by SignXmlRef.
/// </summary>
public static class SignDss
    {
        #region Properties
        /// <summary>
        /// It is written only on failure. Its text describes the latest call only when SignXmlRef
        /// has just returned false.
        /// </summary>
        public static string LastMessage = "";
        #endregion Properties
        #region Methods
        /// <summary>
        /// Returns true when a non-empty signed document was produced and stored in cOut. cOut is
        /// assigned before the empty check, so an empty result leaves it empty. An exception raised
        /// earlier leaves the caller's value untouched.
        /// </summary>
        public static Boolean SignXmlRef(string cXml, ref string cOut, X509Certificate2 cert, string cInfo, bool lRsa256)
        {
            Boolean lOk = false;
            try
            {
                // Update repaints the status control at once, so the text is visible before the
                // blocking signing call starts.
                Soap.oInfo1.Text = "Podpisywanie dokumentu Xml";
                Soap.oInfo1.Update();

                if (cInfo != "")
                {
                    Soap.AddTxt("Podpisywanie bloku :" + cInfo);
                }

                // The format is fixed at XadesSpr, so SHA-256 digests and RSA-SHA256 are used.
                // signXadesOutBes handles its own signing and reload errors with a message box and
                // returns an empty document. Such errors therefore arrive here as an empty
                // OuterXml.
                XmlDocument oDoc = signXadesOutBes(cXml, cert, XadesFormat.XadesSpr);

                cOut = oDoc.OuterXml;

                if (!String.IsNullOrEmpty(cOut))
                {
                    lOk = true;
                }
                else
                {
                    LastMessage = "Pusty dokument wyjściowy";
                }
            }
            catch (Exception e)
            {
                // Errors that signXadesOutBes does not catch end up here. These include malformed
                // input XML and a private key of another type.
                LastMessage = "Error:" + e.Message;
            }

            return lOk;
        }
        #endregion Methods

        #region Implementations
        /// <summary>
        /// Signs cXml with the certificate's RSA key and returns a new document with the Signature
        /// appended to the root element. Failures of ComputeSignature or of the reload are shown in
        /// a message box and give an empty XmlDocument. Failures before that point propagate to the
        /// caller.
        /// </summary>
        public static XmlDocument signXadesOutBes(String cXml, X509Certificate2 Certificate, XadesFormat format)
        {
            Boolean lAddEnvelope = true;

            // lPoovi is true only for XadesEpes132 and XadesPwp. It becomes SignaturePolicyImplied
            // in the signed properties.
            var lPoovi = (format == XadesFormat.XadesEpes132 || format == XadesFormat.XadesPwp);
            
            XmlDocument document = new XmlDocument();
            // Whitespace is kept so that the digested content matches what a verifier later reads
            // from the saved text.
            document.PreserveWhitespace = true;
            document.LoadXml(cXml);
            // Konstruktor 

            XadesSignedXml signedXml = new XadesSignedXml(document);
            Reference reference = new Reference();
            // An empty URI refers to the whole document that will contain the signature.
            reference.Uri = "";
            // This Id must match "#object-1" set as ObjectReferenceAttribute in
            // AddSignedSignatureProper, for every format.
            reference.Id = "object-1";

            if (format == XadesFormat.XadesDsig256)     // Standard podpisu e-Faktura
            {
                reference.Type = "";
                // The XPath transform removes the Signature that is appended later, so the digest
                // covers only the original content. Exclusive canonicalization then runs on the
                // result.
                reference.AddTransform(CreateXPathTransformNs("not(ancestor-or-self::ds:Signature)", true));
                var xadesTransform = new XmlDsigExcC14NTransform();
                reference.AddTransform(xadesTransform);

                // A false lAddEnvelope keeps RSAKeyValue out of KeyInfo for this format.
                lAddEnvelope = false;
            }
            else if (format == XadesFormat.XadesSpr)    // Podpis dokumentu sprawozdania finansowego
            {
                // --- Ponieważ metoda transformacji XmlDsigC14NTransform nie uwzględnia znaku '?' na początku pliku XML,
                //     dodaję nieco uproszczoną trasformację o nazwie MyXmlDsigC14NTransform, która uwzględnia ten znak
                // --- Dodję również trasformację XmlDsigExcC14NTransformm mającą na celu opakowanie otaczającej transformacji
                //     w formę XML co jest wymagane przy podpisie XADeS
                CryptoConfig.AddAlgorithm(typeof(MyXmlDsigC14NTransform), "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
                // The registration above is process-wide and stays in force, so later lookups of
                // that URI in this process resolve to MyXmlDsigC14NTransform.
                // The ds prefix resolves only because CreateXPathTransformNs declares it on the
                // XPath element.
                reference.AddTransform(CreateXPathTransformNs("not(ancestor-or-self::ds:Signature)", true));
                var xadesTransform = new XmlDsigExcC14NTransform();
                reference.AddTransform(xadesTransform);
                lAddEnvelope = false;
            }
            else
            {
                // Przekształcenie standardowe
                var transform1 = new XmlDsigC14NTransform();
                reference.AddTransform(transform1);

                // Dodatkowe przekształcenie umożliwiające zdefiniowanie WSSE, które jest włączane jako "coś dodatkowego" do definicji podpisu
                // Używane w trybie SOAP
                var transform2 = new XmlDsigEnvelopedSignatureTransform();
                // The enveloped-signature transform removes the Signature being created. It plays
                // the role the XPath transform has in the two formats above.
                reference.AddTransform(transform2);
            }

            if (format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr)
            {
                // SHA-256 is set only for Dsig256 and Spr; other formats keep the Reference's
                // default digest method.
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            }

            signedXml.AddReference(reference);

            if (format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr)
            {
                // Maps the RSA-SHA256 URI to a signature description so SignedXml can build the
                // matching formatter for the SignatureMethod set below. Like the transform
                // mapping, this registration is process-wide.
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            }

            X509Chain lChain = new X509Chain();
            lChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            lChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            lChain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            lChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // The cast throws unless the key is an RSACryptoServiceProvider. It runs outside the
            // try block below, so that exception reaches the caller.
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)Certificate.PrivateKey;

            signedXml.SigningKey = key;

            if (format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr)
            {
                // Exclusive canonicalization of SignedInfo matches the exclusive transform placed
                // on the reference for these two formats.
                signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            }

            KeyInfo keyInfo = new KeyInfo();
            // The certificate is always included. The bare RSA public key is added only for the
            // default formats, where lAddEnvelope stayed true.
            keyInfo.AddClause(new KeyInfoX509Data(Certificate));
            if (lAddEnvelope)
            {
                keyInfo.AddClause(new RSAKeyValue(key));
            }

            signedXml.KeyInfo = keyInfo;
            // This Id and the Target "#SignatureId" below must stay equal, because the qualifying
            // properties point back at the signature through it.
            signedXml.Signature.Id = "SignatureId";
            XadesObject xadesObject = new XadesObject();
            xadesObject.Id = "XadesDss";
            xadesObject.QualifyingProperties.Target = "#SignatureId";
            // Fills in the signing certificate, the signing time, the policy flag and the data
            // format tied to reference object-1.
            AddSignedSignatureProper(xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties, 
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
				xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, 
				Certificate, 
				lPoovi, 
				format);
            // The second argument is the digest URI for the signed-properties reference: SHA-256
            // for Dsig256 and Spr, empty for the others.
            signedXml.AddXadesObject(xadesObject, (format == XadesFormat.XadesDsig256||format == XadesFormat.XadesSpr)?"http://www.w3.org/2001/04/xmlenc#sha256":"");
            XmlDocument oDoc = new XmlDocument() {PreserveWhitespace = true};
            try
            {
                // ComputeSignature must run after the references, the XAdES object and KeyInfo are
                // all set, because it digests them into SignedInfo.
                signedXml.ComputeSignature();
                XmlElement xnList = signedXml.GetXml();
                // The Signature is imported and appended as the root's last child, which makes it
                // enveloped. The XPath or enveloped transform removes it again when the digest is
                // checked.
                document.DocumentElement.AppendChild(document.ImportNode(xnList, true));
                try {
                    // Reloading from OuterXml gives an independent document. If signing or
                    // reloading fails, oDoc stays empty.
                    oDoc.LoadXml(document.OuterXml);
                } catch(Exception) {
                    MessageBox.Show(@"Wystąpił błąd ładowania dokumentu Xml.", @"Błąd podpisu");
                }
            }
            catch(Exception eX)
            {
                MessageBox.Show(@"Wystąpił błąd podpisywania : " + eX.Message, @"Błąd podpisu");
            }
            return oDoc;
		}
		/// <summary>
		/// Podpisanie dokumentu Xml w formacie XADeS
		/// </summary>
		/// <param name="cXml">Xml do podpisania</param>
		/// <param name="Certificate">Certyfikat</param>
		/// <param name="format">Format podpisującego XADeS</param>
		/// <param name="lSha256">Użycie podpisu z algorytmem SHA256</param>
		/// <returns></returns>
		public static XmlDocument signXadesBes(String cXml, X509Certificate2 Certificate, XadesFormat format, Boolean lSha256 = true)
        {
            Boolean lAddEnvelope = true;

            var lPoovi = (format == XadesFormat.XadesEpes132 || format == XadesFormat.XadesPwp);
            
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.LoadXml(cXml);
            // Konstruktor 

            XadesSignedXml signedXml = new XadesSignedXml(document);
            Reference reference = new Reference();
            reference.Uri = "";
            reference.Id = "object-1";

            if (format == XadesFormat.XadesDsig256)     // Standard podpisu e-Faktura
            {
                reference.Type = "";
                reference.AddTransform(CreateXPathTransformNs("not(ancestor-or-self::ds:Signature)", true));
                var xadesTransform = new XmlDsigExcC14NTransform();
                reference.AddTransform(xadesTransform);

                lAddEnvelope = false;
            }
            else if (format == XadesFormat.XadesSpr)    // Podpis dokumentu sprawozdania finansowego
            {
                // --- Ponieważ metoda transformacji XmlDsigC14NTransform nie uwzględnia znaku '?' na początku pliku XML,
                //     dodaję nieco uproszczoną trasformację o nazwie MyXmlDsigC14NTransform, która uwzględnia ten znak
                // --- Dodję również trasformację XmlDsigExcC14NTransformm mającą na celu opakowanie otaczającej transformacji
                //     w formę XML co jest wymagane przy podpisie XADeS
                CryptoConfig.AddAlgorithm(typeof(MyXmlDsigC14NTransform), "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
                reference.AddTransform(CreateXPathTransformNs("not(ancestor-or-self::ds:Signature)", true));
                var xadesTransform = new XmlDsigExcC14NTransform();
                reference.AddTransform(xadesTransform);
                lAddEnvelope = false;
            }
            else
            {
                // Przekształcenie standardowe
                var transform1 = new XmlDsigC14NTransform();
                reference.AddTransform(transform1);

                // Dodatkowe przekształcenie umożliwiające zdefiniowanie WSSE, które jest włączane jako "coś dodatkowego" do definicji podpisu
                // Używane w trybie SOAP
                var transform2 = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(transform2);
            }

            // When lSha256 is false, Dsig256 and Spr keep their XPath and exclusive transforms.
            // They then fall back to the default digest, signature and canonicalization methods.
            if((format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr) && lSha256)
            {
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            }

            signedXml.AddReference(reference);

            if ((format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr) && lSha256)
            {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            }

            X509Chain lChain = new X509Chain();
            lChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            lChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            lChain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            lChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            RSACryptoServiceProvider key = (RSACryptoServiceProvider)Certificate.PrivateKey;

            signedXml.SigningKey = key;

            if ((format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr) && lSha256)
            {
                signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            }

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(Certificate));

            if (lAddEnvelope)
            {
                keyInfo.AddClause(new RSAKeyValue(key));
            }

            signedXml.KeyInfo = keyInfo;
            signedXml.Signature.Id = "SignatureId";
            // Definiowanie obiektu
            XadesObject xadesObject = new XadesObject();
            // Here the XAdES object Id is XadesObject, whereas signXadesOutBes uses XadesDss.
            xadesObject.Id = "XadesObject";
            xadesObject.QualifyingProperties.Target = "#SignatureId";
            
            AddSignedSignatureProper(xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties, 
                        xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                        xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, 
                        Certificate, 
                        lPoovi, 
                        format);
            // The signed-properties digest is SHA-256 for Dsig256 and Spr whatever lSha256 is.
            signedXml.AddXadesObject(xadesObject, (format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr)?"http://www.w3.org/2001/04/xmlenc#sha256":"");

            // There is no try around signing here, so ComputeSignature errors reach the caller.
            // Only a reload failure yields an empty document.
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            // Ponowne ładowanie
            XmlDocument oDoc = new XmlDocument() {PreserveWhitespace = true};
            try {
                oDoc.LoadXml(document.OuterXml);
            } catch(Exception) {
                MessageBox.Show(@"Wystąpił błąd ładowania dokumentu Xml.", @"Błąd podpisu");
            }
            return oDoc;
        }
        #endregion Implementations

        #region Methods
        /// <summary>
        /// Evaluates boolean(xpath) with every node and attribute as the context node and logs the
        /// names of those where it is true. For example, "not(ancestor-or-self::ds:Signature)" logs
        /// every node outside Signature elements, which is what the reference transform keeps. It
        /// then logs each namespace node. Exceptions are logged with their stack trace and not
        /// rethrown.
        /// </summary>
        private static void AnalyzePath(XmlDocument document, String xpath) {
            LibLog.SaveLogSys("AnalyzePath : "+xpath);
            try {
                XmlNamespaceManager oMan = new XmlNamespaceManager(document.NameTable);
                oMan.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                XPathNavigator docNav = document.CreateNavigator();
                XPathNodeIterator iterator = docNav.Select("//. | //@*"); // ancestor-or-self
                XPathExpression oExpr = docNav.Compile("boolean(" + xpath + ")");
                // SetContext binds the ds prefix for the compiled expression; without it, an
                // expression that uses ds: cannot be evaluated.
                oExpr.SetContext(oMan);
                while(iterator.MoveNext())
                {
                    XmlNode znode = ((IHasXmlNode)iterator.Current).GetNode();
                    bool lPasuje = (bool)iterator.Current.Evaluate(oExpr);
                    if(lPasuje) {
                        LibLog.SaveLogSys("readNode : "+znode.Name);
                    }
                }

                iterator = docNav.Select("//namespace::*");
                while(iterator.MoveNext()) {
                    var znode = ((System.Xml.IHasXmlNode)iterator.Current).GetNode();
                    LibLog.SaveLogSys("nsNode : "+znode.Name);
                }
            } catch(Exception e) {
                LibLog.SaveLogSys("AnalyzeError : "+e.Message);
                LibLog.SaveLogSys("AnalyzeError : "+e.StackTrace);
            }
        }
        /// <summary>
        /// Populates the XAdES qualifying properties from the certificate. lAddPolicyIdentifier
        /// receives the caller's lPoovi, and the mime type depends on the format.
        /// </summary>
        private static void AddSignedSignatureProper(SignedSignatureProperties signedSignatureProperties,
                                                     SignedDataObjectProperties signedDataObjectProperties,
                                                     UnsignedSignatureProperties unsignedSignatureProperties,
                                                     X509Certificate2 Certificate, 
                                                     Boolean lAddPolicyIdentifier, 
                                                     XadesFormat format = XadesFormat.XadesBes)
        {
            Cert cert = new Cert();
            cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
            // The leading 0 makes BigInteger read the hex serial as positive. For example, "80"
            // alone parses as -128, but "080" gives 128. The decimal string is what IssuerSerial
            // stores.
            BigInteger bInt = BigInteger.Parse("0" + Certificate.SerialNumber, System.Globalization.NumberStyles.HexNumber);
            cert.IssuerSerial.X509SerialNumber = bInt.ToString();

            // GetCertHash returns the SHA-1 hash of the certificate. That is why this digest is
            // declared as SHA-1 even when the signature uses SHA-256.
            cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
            cert.CertDigest.DigestValue = Certificate.GetCertHash();
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);
            // The signing time is the local clock at the moment of the call.
            signedSignatureProperties.SigningTime = DateTime.Now;
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = lAddPolicyIdentifier;
            DataObjectFormat dataObjectFormat = new DataObjectFormat();
            dataObjectFormat.Description = "";
            if (format == XadesFormat.XadesDsig256 || format == XadesFormat.XadesSpr)
            {
                dataObjectFormat.MimeType = "text/xml";
            }
            else
            {
                dataObjectFormat.MimeType = "text/plain";
            }

            // Points at the reference Id "object-1" set for every format.
            dataObjectFormat.ObjectReferenceAttribute = "#object-1";
            signedDataObjectProperties.DataObjectFormatCollection.Add(dataObjectFormat);
        }
        /// <summary>
        /// Builds an XmlDsigXPathTransform from an XPath element in a throwaway document.
        /// LoadInnerXml takes the expression from the element's text and the namespaces from its
        /// attributes. With lAddNs, the xmlns:ds attribute is among them.
        /// </summary>
        private static XmlDsigXPathTransform CreateXPathTransformNs(string xpath, Boolean lAddNs) {
            XmlDocument doc = new XmlDocument();
            XmlElement xnode = doc.CreateElement("XPath");
            var nsmgr = new XmlNamespaceManager(xnode.OwnerDocument.NameTable);
            nsmgr.AddNamespace("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            if(lAddNs) {
                xnode.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            }
            xnode.InnerText = xpath;
            XmlDsigXPathTransform transform = new XmlDsigXPathTransform();
            // SelectNodes(".") wraps the element itself in the XmlNodeList that LoadInnerXml
            // expects.
            var xxNode = xnode.SelectNodes(".",nsmgr);
            transform.LoadInnerXml(xxNode);
            return transform;
        }
        /// <summary>
        /// Works like CreateXPathTransformNs but declares no namespace, so it suits only
        /// expressions without prefixes.
        /// </summary>
        private static XmlDsigXPathTransform CreateXPathTransform(String xpath)
        {
            XmlDocument document = new XmlDocument();
            XmlElement element = document.CreateElement("XPath");
            element.InnerText = xpath;
            XmlDsigXPathTransform transform = new XmlDsigXPathTransform();
            XmlNodeList innerXml = element.SelectNodes(".");
            transform.LoadInnerXml(innerXml);
            return transform;
        }
        #endregion Methods

    }
}
