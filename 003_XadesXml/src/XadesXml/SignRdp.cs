/*
 * Builds XAdES signatures over XML with the Microsoft.Xades XadesSignedXml class and an RSA
 * certificate key, in two layouts. In the enveloped layout, a ds:Signature is appended inside the
 * input's own root; it holds a whole-document reference made from an empty URI plus the
 * enveloped-signature transform. In the enveloping layout, the input is wrapped in a ds:Object
 * whose Id the reference points to, and the Signature element itself becomes the output. The
 * signing methods share one sequence: load the input, add references and objects, set the signing
 * key and KeyInfo, fill a XadesObject whose Target points at the signature Id, then call
 * ComputeSignature and serialize. Variants differ in file or string input and output, optional
 * read-back verification printed to the console, and how failures surface (a thrown exception, a
 * message box, or an empty result). signxml and SignXmlRef form a string path with step logging
 * and optional RSA-SHA256.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using XadesXml;
using Microsoft.Xades;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Deployment.Internal.CodeSigning;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Windows.Forms.VisualStyles;
using DataObject = System.Security.Cryptography.Xml.DataObject;

namespace XadesXml
{
    /// <summary>
    /// Static holder of the signing routines with no fields of its own, so each call builds its own
    /// documents, signer and key objects and nothing carries over between calls.
    /// </summary>
    public static class SignRdp
    {
        /// <summary>
        /// Fills the signed XAdES properties used by the signXadesBes and signXadesBesEnveloped
        /// variants. It adds a SigningCertificate entry made from the certificate's issuer name,
        /// serial number and SHA-1 hash, the local signing time, the implied-policy flag taken from
        /// lAddPolicyIdentifier, and one text/plain DataObjectFormat. Callers run it before
        /// AddXadesObject and ComputeSignature, so the values are in place when the signature is
        /// computed. Each call adds one more entry to both collections.
        /// </summary>
        static void AddSignedSignatureProper(SignedSignatureProperties signedSignatureProperties, SignedDataObjectProperties signedDataObjectProperties, UnsignedSignatureProperties unsignedSignatureProperties, X509Certificate2 Certificate, bool lAddPolicyIdentifier)
        {
            var doc = new XmlDocument();
            Cert cert = new Cert();
            cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;                  //zdefiniowanie nazwy certyfikatu
            cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;                   //zdefiniowanie numeru seryjnego certyfikatu
            // The URI declared here has to describe the bytes assigned on the next line:
            // GetCertHash returns the certificate's SHA-1 hash. A verifier hashes the certificate
            // with the declared algorithm and compares the result with DigestValue.
            cert.CertDigest.DigestMethod.Algorithm = SignedXml.XmlDsigSHA1Url;
            cert.CertDigest.DigestValue = Certificate.GetCertHash();
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);
            // DateTime.Now is the local clock of the machine that signs, not UTC.
            signedSignatureProperties.SigningTime = DateTime.Now;                            //dodanie podpisującego
            // Every caller passes true except signXadesBes with a XadesFormat argument, which
            // passes true only for XadesEpes132.
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = lAddPolicyIdentifier;
            DataObjectFormat dataObject = new DataObjectFormat();                            //dodanie zdefiniowanego typu dokumentu
            dataObject.Description = "";
            dataObject.MimeType = "text/plain";
            dataObject.ObjectReferenceAttribute = "#object-1";
            signedDataObjectProperties.DataObjectFormatCollection.Add(dataObject);
        }

        /// <summary>
        /// Enveloped XAdES-BES over files: reads FileName, appends the signature inside its root
        /// element and writes the result to SignedFileName. Nothing is caught here, so a missing
        /// file, malformed XML or a key of another type throws to the caller. When lCheckSign is
        /// set, the written file is read back and verified, and the outcome is only printed to the
        /// console.
        /// </summary>
        public static void signXadesBes(string FileName, string SignedFileName, X509Certificate2 Certificate, bool lCheckSign)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu
            XmlDocument doc = new XmlDocument();    //zdefiniowanie pliku z formatką przeznaczoną do podpisania
            doc.PreserveWhitespace = true;          //na wszelki wypadek zachowaj białe znaki, jeżeli występują, aby podpis był skuteczny
            doc.Load(FileName);
            // signedXml and SignedXml refer to the same object. The base-class variable is used
            // for the generic XML-DSig steps, and the XadesSignedXml one for AddXadesObject,
            // ComputeSignature and GetXml.
            var signedXml = new XadesSignedXml(doc);
            SignedXml SignedXml = signedXml;
            Reference reference = new Reference(); //utworzenie nowego obiektu referencji
            reference.Uri = "";// nie ustawiamy uri sprawia, że podpisywane będzie całe xml 
            XmlDsigC14NTransform TransformC14N1 = new XmlDsigC14NTransform();                      //definicje własności podpisu
            reference.AddTransform(TransformC14N1);                                                //zdefiniowanie tzw. transformacji, dla C14N to normalizacja i konwersja kodowania dokumentu
            XmlDsigEnvelopedSignatureTransform TransformEvSi = new XmlDsigEnvelopedSignatureTransform();  //zdefiniowanie transformacji, wymagane dla podpisu typu enveloped
            reference.AddTransform(TransformEvSi);
            // With the empty URI, the digest covers the whole document; the enveloped-signature
            // transform leaves out the Signature element before hashing. That is why appending the
            // signature to the root afterwards does not change the digest a verifier computes.
            SignedXml.AddReference(reference);
            var DecryptoX509Chain = new X509Chain();
            DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
            DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // The private key object has to be an RSACryptoServiceProvider, or this cast throws
            // InvalidCastException. The same object serves as the signing key and, below, as the
            // source of the public RSAKeyValue.
            RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
            SignedXml.SigningKey = ccspRsa;

            KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
            KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
            // rsaKeyVall is set to true at the start, so the public RSA key is added as a second
            // clause after the certificate's X509Data.
            if (rsaKeyVall)                                                       // wartość klucza publicznego
            {
                KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
            }
            SignedXml.KeyInfo = KeyInfo;
            // This Id and the Target set two lines below must agree. Target is "#" plus the Id,
            // here "#SignatureId", which ties the qualifying properties to this particular
            // signature.
            SignedXml.Signature.Id = "SignatureId";
            
            XadesObject xadesObject = new XadesObject();
            xadesObject.Id = "XadesObject";
            xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

            AddSignedSignatureProper(
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
            signedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
            signedXml.ComputeSignature();                                //podpisanie dokumentu
            // ImportNode makes a copy owned by doc, because AppendChild accepts only nodes created
            // by the same document. The signature becomes the last child of the root element.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true)); //włączenie podpisanego fragmentu - znacznika <signature>
            // doc was loaded with whitespace kept, so the saved text keeps the whitespace that the
            // canonicalized digest covered.
            File.WriteAllText(SignedFileName, doc.OuterXml);                       //zapisanie pliku zawierającego znacznik Signature

            if (lCheckSign)
            {
                // Reading the saved file back verifies what was actually written to disk rather
                // than the in-memory document.
                XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                xdoc.Load(SignedFileName);
                XadesSignedXml xd = new XadesSignedXml(xdoc);
                XadesCheckSignatureMasks Masks = XadesCheckSignatureMasks.None;
                bool Result = false;
                // No mask flags are passed. The boolean is only written to the console and does
                // not affect what the method does or returns.
                Result = xd.XadesCheckSignature(Masks);
                Console.WriteLine("CheckSignature: " + Result);
            }
        }
        
        /// <summary>
        /// String-in, document-out form of the enveloped signer: cXml is parsed into _Doc and
        /// signed in place, then the serialized result is parsed again into doc, which is returned.
        /// Malformed cXml or an unsuitable key throws to the caller. No file is touched, and the
        /// optional check verifies _Doc's serialized text.
        /// </summary>
        public static XmlDocument signXadesBes1(string cXml, X509Certificate2 Certificate, bool lCheckSign)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu
            XmlDocument doc = new XmlDocument();    //zdefiniowanie pliku z formatką przeznaczoną do podpisania
            doc.PreserveWhitespace = true;          //na wszelki wypadek zachowaj białe znaki, jeżeli występują, aby podpis był skuteczny
            // _Doc is the document being signed. doc stays empty until the signed text is loaded
            // into it at the end.
            XmlDocument _Doc = new XmlDocument();    //zdefiniowanie pliku z formatką przeznaczoną do podpisania
            _Doc.PreserveWhitespace = true;          //na wszelki wypadek zachowaj białe znaki, jeżeli występują, aby podpis był skuteczny

            _Doc.LoadXml(cXml);
            var signedXml = new XadesSignedXml(_Doc);
            SignedXml SignedXml = signedXml;
            Reference reference = new Reference(); //utworzenie nowego obiektu referencji
            reference.Uri = "";// nie ustawiamy uri sprawia, że podpisywane będzie całe xml 
            XmlDsigC14NTransform TransformC14N1 = new XmlDsigC14NTransform();                      //definicje własności podpisu
            reference.AddTransform(TransformC14N1);                                                //zdefiniowanie tzw. transformacji, dla C14N to normalizacja i konwersja kodowania dokumentu
            XmlDsigEnvelopedSignatureTransform TransformEvSi = new XmlDsigEnvelopedSignatureTransform();  //zdefiniowanie transformacji, wymagane dla podpisu typu enveloped
            reference.AddTransform(TransformEvSi);
            SignedXml.AddReference(reference);
            var DecryptoX509Chain = new X509Chain();
            DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
            DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
            SignedXml.SigningKey = ccspRsa;

            KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
            KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
            if (rsaKeyVall)                                                       // wartość klucza publicznego
            {
                KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
            }
            SignedXml.KeyInfo = KeyInfo;
            SignedXml.Signature.Id = "SignatureId";

            XadesObject xadesObject = new XadesObject();
            xadesObject.Id = "XadesObject";
            xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

            AddSignedSignatureProper(
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
            signedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
            signedXml.ComputeSignature();                                //podpisanie dokumentu
            _Doc.DocumentElement.AppendChild(_Doc.ImportNode(signedXml.GetXml(), true)); //włączenie podpisanego fragmentu - znacznika <signature>
            // Reloading from OuterXml gives the caller a separate document, not tied to the
            // signer's objects. Both documents keep whitespace, so the whitespace covered by the
            // digest survives the round trip.
            doc.LoadXml(_Doc.OuterXml);                       //zapisanie pliku zawierającego znacznik Signature

            if (lCheckSign)
            {
                XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                // The check works on a third, independent parse of the same signed text.
                xdoc.LoadXml(_Doc.OuterXml);
                XadesSignedXml xd = new XadesSignedXml(xdoc);
                XadesCheckSignatureMasks Masks = XadesCheckSignatureMasks.None;
                bool Result = false;
                Result = xd.XadesCheckSignature(Masks);
                Console.WriteLine("CheckSignature: " + Result);
            }
            return doc;
        }
        
        /// <summary>
        /// Overload that takes a XadesFormat instead of a check flag. It signs cXml with the same
        /// enveloped layout and never verifies. A parse error in cXml throws before any try block
        /// and reaches the caller.
        /// </summary>
        public static XmlDocument signXadesBes(string cXml, X509Certificate2 Certificate, XadesFormat format)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu
            XmlDocument doc = new XmlDocument();    //zdefiniowanie pliku z formatką przeznaczoną do podpisania
            doc.PreserveWhitespace = true;          //na wszelki wypadek zachowaj białe znaki, jeżeli występują, aby podpis był skuteczny
            doc.LoadXml(cXml);
            var signedXml = new XadesSignedXml(doc);
            SignedXml SignedXml = signedXml;
            Reference reference = new Reference(); //utworzenie nowego obiektu referencji
            reference.Uri = "";// nie ustawiamy uri sprawia, że podpisywane będzie całe xml 
            XmlDsigC14NTransform TransformC14N1 = new XmlDsigC14NTransform();                      //definicje własności podpisu
            reference.AddTransform(TransformC14N1);                                                //zdefiniowanie tzw. transformacji, dla C14N to normalizacja i konwersja kodowania dokumentu
            XmlDsigEnvelopedSignatureTransform TransformEvSi = new XmlDsigEnvelopedSignatureTransform();  //zdefiniowanie transformacji, wymagane dla podpisu typu enveloped
            reference.AddTransform(TransformEvSi);
            SignedXml.AddReference(reference);
            var DecryptoX509Chain = new X509Chain();
            DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
            DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
            SignedXml.SigningKey = ccspRsa;

            KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
            KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
            if (rsaKeyVall)                                                       // wartość klucza publicznego
            {
                KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
            }
            SignedXml.KeyInfo = KeyInfo;
            SignedXml.Signature.Id = "SignatureId";

            XadesObject xadesObject = new XadesObject();
            xadesObject.Id = "XadesObject";
            xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

            // The last argument picks the policy flag. For example, format XadesBes evaluates the
            // comparison to false, so SignaturePolicyImplied stays false, while XadesEpes132 gives
            // true.
            AddSignedSignatureProper(
                xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, (format == XadesFormat.XadesEpes132));
            signedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
            signedXml.ComputeSignature();                                //podpisanie dokumentu
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true)); //włączenie podpisanego fragmentu - znacznika <signature>

            // The signed document is reparsed into docOut. If that parse throws, a message box is
            // shown and the still empty docOut is returned, so the caller may receive a document
            // whose DocumentElement is null.
            XmlDocument docOut = new XmlDocument();
            docOut.PreserveWhitespace = true;
            try
            {
                docOut.LoadXml(doc.OuterXml);
            }
            catch (Exception e)
            {
                MessageBox.Show("Wystąpił błąd ładowania dokumentu Xml.","Błąd podpisu");
            }

            return docOut;           
        }

        /// <summary>
        /// Enveloping variant for files. The loaded form becomes the content of a ds:Object with Id
        /// ObjectId-1, and the file written holds the Signature element alone, with the form inside
        /// it. Any exception inside the try, including one from the optional check, ends in a
        /// message box showing the message and stack trace, and nothing is rethrown.
        /// </summary>
        public static void signXadesBesEnveloped(string FileName, string SignedFileName, X509Certificate2 Certificate, bool lCheckSign)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu
            try
            {
                // Created without a document, because the signed content travels inside the
                // signature's own Object rather than being signed in place.
                XadesSignedXml SignedXml = new XadesSignedXml();
                Reference reference = new Reference();
                // The URI must equal "#" plus the DataObject Id set below, and Type marks the
                // target as a ds:Object. No enveloped-signature transform is added, since the
                // signature does not sit inside the content it signs.
                reference.Uri = "#ObjectId-1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                DataObject dataObject = new DataObject();                                  //dodanie chronionego załącznika - całej formatki
                XmlDocument _Doc = new XmlDocument();
                // Whitespace is kept so that the text inside the object, and hence its digest,
                // matches what a verifier later reads.
                _Doc.PreserveWhitespace = true;
                _Doc.Load(FileName);
                // The XML declaration cannot stand inside ds:Object, so it is left out.
                if (_Doc.FirstChild is XmlDeclaration) _Doc.RemoveChild(_Doc.FirstChild);
                // ChildNodes takes every other top-level node of the loaded document, comments
                // included.
                dataObject.Data = _Doc.ChildNodes;
                dataObject.Id = "ObjectId-1";
                // AddObject places the object inside the Signature element, which is what makes
                // the output an enveloping signature.
                SignedXml.AddObject(dataObject);
                SignedXml.AddReference(reference);  

                var DecryptoX509Chain = new X509Chain();
                DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
                DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
                SignedXml.SigningKey = ccspRsa;

                KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
                KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
                if (rsaKeyVall)                                                       // wartość klucza publicznego
                {
                    KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
                }

                SignedXml.KeyInfo = KeyInfo;

                // The Id is set before the XadesObject is built because Target is derived from it
                // on the next lines.
                SignedXml.Signature.Id = "SignatureId";
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

                AddSignedSignatureProper(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
                SignedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
                SignedXml.ComputeSignature();                                //podpisanie dokumentu

                // Only GetXml output is written, so the file's root element is ds:Signature and
                // the original form sits inside its Object.
                File.WriteAllText(SignedFileName, SignedXml.GetXml().OuterXml);                     //zapisanie pliku zawierającego znacznik Signature

                if (lCheckSign)
                {
                    XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                    xdoc.Load(SignedFileName);
                    // The file just written is loaded again and its XAdES signature checked
                    // (XadesCheckSignature); the result goes to the console.
                    Microsoft.Xades.XadesSignedXml xd = new Microsoft.Xades.XadesSignedXml(xdoc);
                    Microsoft.Xades.XadesCheckSignatureMasks Masks = Microsoft.Xades.XadesCheckSignatureMasks.None;
                    bool Result = false;
                    Result = xd.XadesCheckSignature(Masks);
                    Console.WriteLine("CheckSignature: " + Result);
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message+" / "+err.StackTrace,"Błąd");
            }
       }

      /// <summary>
      /// String version of the enveloping signer. It returns the Signature as a new XmlDocument
      /// and, when lCheckSign is set, verifies a fresh parse of the same output. On any exception a
      /// message box is shown and the empty _Doc is returned.
      /// </summary>
      public static XmlDocument signXadesBesEnveloped1(string cXml, X509Certificate2 Certificate, bool lCheckSign)
      {
            bool rsaKeyVall = true;    //wybór certyfikatu

            // _Doc is created outside the try so it can still be returned after an exception, in
            // which case it has no content.
            XmlDocument _Doc = new XmlDocument(); ;
            _Doc.PreserveWhitespace = true;
            try
            {
                XadesSignedXml SignedXml = new XadesSignedXml();
                Reference reference = new Reference();
                reference.Uri = "#ObjectId-1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                DataObject dataObject = new DataObject();                                  //dodanie chronionego załącznika - całej formatki
                XmlDocument _DocIn = new XmlDocument();
                _DocIn.PreserveWhitespace = true;
                _DocIn.LoadXml(cXml);
                // An XML declaration can only be the very first node of a parsed document, so
                // testing FirstChild is enough to find it.
                if (_DocIn.FirstChild is XmlDeclaration) _DocIn.RemoveChild(_DocIn.FirstChild);
                // Data takes the remaining top-level nodes. For example, '<?xml
                // version="1.0"?><a/>' leaves only the <a/> element, which becomes the object's
                // content.
                dataObject.Data = _DocIn.ChildNodes;
                dataObject.Id = "ObjectId-1";
                SignedXml.AddObject(dataObject);
                SignedXml.AddReference(reference);

                var DecryptoX509Chain = new X509Chain();
                DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
                DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
                SignedXml.SigningKey = ccspRsa;

                KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
                KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
                if (rsaKeyVall)                                                       // wartość klucza publicznego
                {
                    KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
                }

                SignedXml.KeyInfo = KeyInfo;

                SignedXml.Signature.Id = "SignatureId";
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

                AddSignedSignatureProper(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
                SignedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
                SignedXml.ComputeSignature();                                //podpisanie dokumentu

                // The Signature element is serialized and parsed into _Doc, so the returned
                // document's root is ds:Signature.
                _Doc.LoadXml(SignedXml.GetXml().OuterXml);                     //zapisanie pliku zawierającego znacznik Signature

                if (lCheckSign)
                {
                    XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                    // The check parses GetXml output a second time instead of reusing _Doc, so
                    // verification does not share a document with the returned result.
                    xdoc.LoadXml(SignedXml.GetXml().OuterXml);
                    Microsoft.Xades.XadesSignedXml xd = new Microsoft.Xades.XadesSignedXml(xdoc);
                    Microsoft.Xades.XadesCheckSignatureMasks Masks = Microsoft.Xades.XadesCheckSignatureMasks.None;
                    bool Result = false;
                    Result = xd.XadesCheckSignature(Masks);
                    Console.WriteLine("CheckSignature: " + Result);
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message + " / " + err.StackTrace, "Błąd");
            }
            return (_Doc);
      }

      /// <summary>
      /// Overload that takes cXml text instead of a file name and has no check flag. It signs in
      /// the enveloping layout and writes only the Signature element to SignedFileName, and any
      /// failure is shown in a message box.
      /// </summary>
      public static void signXadesBesEnveloped(string cXml, string SignedFileName, X509Certificate2 Certificate)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu
            try
            {
                XadesSignedXml SignedXml = new XadesSignedXml();
                Reference reference = new Reference();
                reference.Uri = "#ObjectId-1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                DataObject dataObject = new DataObject();                                  //dodanie chronionego załącznika - całej formatki
                XmlDocument _Doc = new XmlDocument();
                _Doc.PreserveWhitespace = true;
                _Doc.LoadXml(cXml);
                if (_Doc.FirstChild is XmlDeclaration) _Doc.RemoveChild(_Doc.FirstChild);
                dataObject.Data = _Doc.ChildNodes;
                dataObject.Id = "ObjectId-1";
                SignedXml.AddObject(dataObject);
                SignedXml.AddReference(reference);

                var DecryptoX509Chain = new X509Chain();
                DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
                DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
                SignedXml.SigningKey = ccspRsa;

                KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
                KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
                if (rsaKeyVall)                                                       // wartość klucza publicznego
                {
                    KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
                }

                SignedXml.KeyInfo = KeyInfo;

                SignedXml.Signature.Id = "SignatureId";
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

                AddSignedSignatureProper(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
                SignedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
                SignedXml.ComputeSignature();                                //podpisanie dokumentu

                File.WriteAllText(SignedFileName, SignedXml.GetXml().OuterXml);                     //zapisanie pliku zawierającego znacznik Signature
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message + " / " + err.StackTrace, "Błąd");
            }
        }

        /// <summary>
        /// Same steps as signXadesBesEnveloped1 with a check flag, but without verification. After
        /// an exception the message box is shown and an empty document is returned.
        /// </summary>
        public static XmlDocument signXadesBesEnveloped1(string cXml, X509Certificate2 Certificate)
        {
            bool rsaKeyVall = true;    //wybór certyfikatu

            XmlDocument _Doc = new XmlDocument(); ;
            _Doc.PreserveWhitespace = true;
            try
            {
                XadesSignedXml SignedXml = new XadesSignedXml();
                Reference reference = new Reference();
                reference.Uri = "#ObjectId-1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                DataObject dataObject = new DataObject();                                  //dodanie chronionego załącznika - całej formatki
                XmlDocument _DocIn = new XmlDocument();
                _DocIn.PreserveWhitespace = true;
                _DocIn.LoadXml(cXml);
                if (_DocIn.FirstChild is XmlDeclaration) _DocIn.RemoveChild(_DocIn.FirstChild);
                dataObject.Data = _DocIn.ChildNodes;
                dataObject.Id = "ObjectId-1";
                SignedXml.AddObject(dataObject);
                SignedXml.AddReference(reference);

                var DecryptoX509Chain = new X509Chain();
                DecryptoX509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;     //ustawienie listy CRL
                DecryptoX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                DecryptoX509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                DecryptoX509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)Certificate.PrivateKey;
                SignedXml.SigningKey = ccspRsa;

                KeyInfo KeyInfo = new KeyInfo();      //dodanie informacji o kluczu, znacznik <KeyInfo>
                KeyInfo.AddClause(new KeyInfoX509Data(Certificate));                  //w znaczniku przekazywane informacje o certyfikacie
                if (rsaKeyVall)                                                       // wartość klucza publicznego
                {
                    KeyInfo.AddClause(new RSAKeyValue(ccspRsa));
                }

                SignedXml.KeyInfo = KeyInfo;

                SignedXml.Signature.Id = "SignatureId";
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                xadesObject.QualifyingProperties.Target = "#" + SignedXml.Signature.Id;

                AddSignedSignatureProper(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, Certificate, true);
                SignedXml.AddXadesObject(xadesObject);                       //dodanie obiektu zawierającego min. informację o podpisającym
                SignedXml.ComputeSignature();                                //podpisanie dokumentu

                _Doc.LoadXml(SignedXml.GetXml().OuterXml);


            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message + " / " + err.StackTrace, "Błąd");
            }
            return (_Doc);
        }

        /// <summary>
        /// Mixed layout: the whole loaded document is placed in a ds:Object with Id Dokument, and
        /// the reference "#Dokument" is digested after C14N and the enveloped-signature transform.
        /// The file written holds only the Signature element. SigningKey is taken from PrivateKey
        /// without a cast, while the KeyValue clause casts the same key to
        /// RSACryptoServiceProvider. Exceptions reach the caller.
        /// </summary>
        public static void signXadesBees(string FileName, string SignedFileName, X509Certificate2 x509, bool lCheckSign)
        {
            XmlDocument mXmlDoc = new XmlDocument();                    //zdefiniowanie pliku formatki
            mXmlDoc.PreserveWhitespace = true;
            // A null XmlResolver keeps the reader from fetching external DTDs or entities while
            // the form is loaded. The using block disposes the reader, which closes the file.
            using (XmlTextReader oReader = new XmlTextReader(FileName) { XmlResolver = null })
                mXmlDoc.Load(oReader);                                  //wczytanie formatki

            var signedXml = new XadesSignedXml(mXmlDoc);                //instancja obiektu Xades podpisu elektronicznego
            signedXml.Signature.Id = "SignatureId";                     //definicje parametrów podpisu
            signedXml.SigningKey = x509.PrivateKey;
            // C14N for SignedInfo and RSA-SHA1 as the signature method are set explicitly here,
            // while the signXadesBes variants leave these SignedInfo properties untouched.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // The fragment resolves to the element with Id Dokument, which is the DataObject added
            // further down. The same Id also appears in ObjectReferenceAttribute, and all three
            // places must stay identical.
            Reference reference = new Reference("#" + "Dokument");     //definicja rodzaju podpisu - kompletny dokument jest podpisany
            reference.AddTransform(new XmlDsigC14NTransform());
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();                            //obsługa certyfikatu
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(x509);
            // Besides the certificate itself, the X509Data clause carries issuer and serial number
            // plus the subject name. x509.Issuer is the issuer's distinguished name as a string.
            keyInfoData.AddIssuerSerial(x509.Issuer, x509.SerialNumber);
            keyInfoData.AddSubjectName(x509.SubjectName.Name);

            keyInfo.AddClause(keyInfoData);
            RSACryptoServiceProvider signingKey = (RSACryptoServiceProvider)x509.PrivateKey;
            keyInfo.AddClause(new RSAKeyValue(signingKey));
            signedXml.KeyInfo = keyInfo;

            XadesObject xadesObject = new XadesObject();                         //dodanie obiektu zawierającego min. informację o podpisającym
            xadesObject.Id = "XadesObject";
            // The certificate entry is built inline the same way as in AddSignedSignatureProper,
            // with the SHA-1 URI written as a literal. It must match the SHA-1 hash that
            // GetCertHash returns.
            var cert = new Cert();                                                //definicja obiektu z podpisem
            cert.IssuerSerial.X509IssuerName = x509.IssuerName.Name;
            cert.IssuerSerial.X509SerialNumber = x509.SerialNumber;
            cert.CertDigest.DigestValue = x509.GetCertHash();
            cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";

            xadesObject.QualifyingProperties.Target = "#" + signedXml.Signature.Id;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            // A single format entry is added. It points at "#Dokument", declares text/xml and
            // carries a description, so it describes the object created further down.
            DataObjectFormat dataObjectFormat = new DataObjectFormat();         //format podpisywanego dokumentu, w p.p. "text/plain"
            dataObjectFormat.ObjectReferenceAttribute = "#Dokument";            //nie jest to konieczne, ale może być
            dataObjectFormat.Description = "Dokument w formacie xml [XML]";
            dataObjectFormat.Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
            dataObjectFormat.MimeType = "text/xml";
            xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(dataObjectFormat);

            signedXml.AddXadesObject(xadesObject);

            // The arguments are Id Dokument, MIME type text/xml, an empty encoding, and the root
            // element as data. The whole form therefore ends up inside the signature.
            DataObject dataObject = new DataObject("Dokument", "text/xml", "", mXmlDoc.DocumentElement); //to co podpisujemy w tym przykładzie cały dokument jest podpisany
            signedXml.AddObject(dataObject);

            signedXml.ComputeSignature();                                     //podpisenie pliku
            File.WriteAllText(SignedFileName, signedXml.GetXml().OuterXml);              //zapisanie podpisanego pliku

            if (lCheckSign)
            {
                XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                xdoc.Load(SignedFileName);
                XadesSignedXml xd = new XadesSignedXml(xdoc);
                XadesCheckSignatureMasks Masks = XadesCheckSignatureMasks.None;
                bool Result = false;
                Result = xd.XadesCheckSignature(Masks);
                Console.WriteLine("CheckSignature: " + Result);
            }
        }
        /// <summary>
        /// String form of signXadesBees. The signature over _Doc is parsed into mXmlDoc, which
        /// stays empty until then and is the returned document. With lCheckSign, a separate parse
        /// of the same signature output is verified and the result printed.
        /// </summary>
        public static XmlDocument signXadesBees1(string cXml, X509Certificate2 x509, bool lCheckSign)
        {
            XmlDocument mXmlDoc = new XmlDocument();                    //zdefiniowanie pliku formatki
            mXmlDoc.PreserveWhitespace = true;
            XmlDocument _Doc = new XmlDocument();                    //zdefiniowanie pliku formatki
            _Doc.PreserveWhitespace = true;

            _Doc.LoadXml(cXml);                  //wczytanie formatki

            var signedXml = new XadesSignedXml(_Doc);                //instancja obiektu Xades podpisu elektronicznego
            signedXml.Signature.Id = "SignatureId";                     //definicje parametrów podpisu
            signedXml.SigningKey = x509.PrivateKey;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            Reference reference = new Reference("#" + "Dokument");     //definicja rodzaju podpisu - kompletny dokument jest podpisany
            reference.AddTransform(new XmlDsigC14NTransform());
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();                            //obsługa certyfikatu
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(x509);
            keyInfoData.AddIssuerSerial(x509.Issuer, x509.SerialNumber);
            keyInfoData.AddSubjectName(x509.SubjectName.Name);

            keyInfo.AddClause(keyInfoData);
            RSACryptoServiceProvider signingKey = (RSACryptoServiceProvider)x509.PrivateKey;
            keyInfo.AddClause(new RSAKeyValue(signingKey));
            signedXml.KeyInfo = keyInfo;

            XadesObject xadesObject = new XadesObject();                         //dodanie obiektu zawierającego min. informację o podpisającym
            xadesObject.Id = "XadesObject";
            var cert = new Cert();                                                //definicja obiektu z podpisem
            cert.IssuerSerial.X509IssuerName = x509.IssuerName.Name;
            cert.IssuerSerial.X509SerialNumber = x509.SerialNumber;
            cert.CertDigest.DigestValue = x509.GetCertHash();
            cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";

            xadesObject.QualifyingProperties.Target = "#" + signedXml.Signature.Id;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            DataObjectFormat dataObjectFormat = new DataObjectFormat();         //format podpisywanego dokumentu, w p.p. "text/plain"
            dataObjectFormat.ObjectReferenceAttribute = "#Dokument";            //nie jest to konieczne, ale może być
            dataObjectFormat.Description = "Dokument w formacie xml [XML]";
            dataObjectFormat.Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
            dataObjectFormat.MimeType = "text/xml";
            xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(dataObjectFormat);

            signedXml.AddXadesObject(xadesObject);

            DataObject dataObject = new DataObject("Dokument", "text/xml", "", _Doc.DocumentElement); //to co podpisujemy w tym przykładzie cały dokument jest podpisany
            signedXml.AddObject(dataObject);

            signedXml.ComputeSignature();                                     //podpisenie pliku
            // mXmlDoc receives the Signature element's text, so its root is ds:Signature with the
            // form inside the Dokument object.
            mXmlDoc.LoadXml(signedXml.GetXml().OuterXml);

            if (lCheckSign)
            {
                XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = true };    //sprawdzenie poprawności podpisu
                xdoc.LoadXml(signedXml.GetXml().OuterXml);
                XadesSignedXml xd = new XadesSignedXml(xdoc);
                XadesCheckSignatureMasks Masks = XadesCheckSignatureMasks.None;
                bool Result = false;
                Result = xd.XadesCheckSignature(Masks);
                Console.WriteLine("CheckSignature: " + Result);
            }
            return (mXmlDoc);
        }

        /// <summary>
        /// Logging switch for signxml: text reaches Soap.AddTxt only when lSave is true. If signxml
        /// is called with lTest false, every logging call in it does nothing.
        /// </summary>
        public static void SignLog(bool lSave, string cTxt)
        {
            if (lSave)
            {
                Soap.AddTxt(cTxt);
            }
        }
        
        /// <summary>
        /// Lighter form of AddSignedSignatureProper used by signxml. It adds the same certificate
        /// entry and local signing time, always sets the policy as implied, and adds no
        /// DataObjectFormat.
        /// </summary>
        static void AddSignedSignatureProperties(SignedSignatureProperties signedSignatureProperties, SignedDataObjectProperties signedDataObjectProperties, UnsignedSignatureProperties unsignedSignatureProperties, X509Certificate2 certificate)
        {
            var doc = new XmlDocument();
            Cert cert = new Cert();
            cert.IssuerSerial.X509IssuerName = certificate.IssuerName.Name;                  //zdefiniowanie nazwy certyfikatu
            cert.IssuerSerial.X509SerialNumber = certificate.SerialNumber;                   //zdefiniowanie numeru seryjnego certyfikatu
            cert.CertDigest.DigestMethod.Algorithm = SignedXml.XmlDsigSHA1Url;
            cert.CertDigest.DigestValue = certificate.GetCertHash();
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);
            signedSignatureProperties.SigningTime = DateTime.Now;                            //dodanie podpisującego
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;
        }

        /// <summary>
        /// Enveloping XAdES signature of an XML string, returned as text. The root element becomes
        /// the content of ds:Object Document-1, the reference points to it, and the Signature
        /// element's OuterXml is returned. lTest turns on step logging through SignLog, and lRsa256
        /// switches the digest and signature method to SHA-256 and RSA-SHA256. Any failure yields
        /// an empty string.
        /// </summary>
        public static string signxml(string xml, X509Certificate2 certificate, bool lTest, bool lRsa256)
        {
            try
            {
                SignLog(lTest, "Budowa obiektu : XadesSignedXml");
                var signedXml = new XadesSignedXml();                       //zdefiniowanie klasy podpisywania Xml          

                Reference reference = new Reference();

                // cDocTag plus "1" gives "Document-1". It is used both as the reference target
                // "#Document-1" and as the DataObject Id, so both must change together.
                string cDocTag = "Document-";
                reference.Uri = "#" + cDocTag + "1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject();
                XmlDocument _Doc = new XmlDocument(); ;
                // Parsing without whitespace drops whitespace-only text between elements, except
                // under xml:space="preserve". Reloading only the root's OuterXml then discards the
                // declaration and any comments outside the root. For example, '<?xml
                // version="1.0"?>\n<a>\n <b/>\n</a>' ends up as '<a><b/></a>' in _Doc1.
                _Doc.PreserveWhitespace = false;
                _Doc.LoadXml(xml);
                XmlDocument _Doc1 = new XmlDocument(); ;
                _Doc1.PreserveWhitespace = true;
                _Doc1.LoadXml(_Doc.DocumentElement.OuterXml);
                // After that reload, _Doc1.ChildNodes holds exactly one node, the root element,
                // which becomes the object's content.
                dataObject.Data = _Doc1.ChildNodes;
                dataObject.Id = cDocTag+"1";
                signedXml.AddObject(dataObject);
                // Without lRsa256 the Reference keeps its default digest method.
                if (lRsa256) { reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256"; }                
                signedXml.AddReference(reference);
                SignLog(lTest, "Dodanie referencji dokumentu Xml");
                // This registration maps the RSA-SHA256 URI to the
                // RSAPKCS1SHA256SignatureDescription type in CryptoConfig. SignedXml can then
                // resolve the SignatureMethod set below when ComputeSignature runs. The
                // registration is process-wide and is repeated on every call with lRsa256.
                if (lRsa256) { CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"); }
                RSACryptoServiceProvider ccspRsa = (RSACryptoServiceProvider)certificate.PrivateKey;
                signedXml.SigningKey = ccspRsa;
                if (lRsa256) { signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"; }
                // Unlike the other signers, this KeyInfo holds only the X509Data clause and no
                // RSAKeyValue.
                KeyInfo KeyInfo = new KeyInfo();                                                //dodanie informacji o kluczu, znacznik <KeyInfo>    
                KeyInfo.AddClause(new KeyInfoX509Data(certificate));                            //w znaczniku przekazywane informacje o certyfikacie
                signedXml.KeyInfo = KeyInfo;
                SignLog(lTest, "Generowanie klucza certyfikatu");
                string Id = "SignatureId";
                signedXml.Signature.Id = Id;
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                // Target becomes "#SignatureId", matching the Id assigned just above.
                xadesObject.QualifyingProperties.Target = "#" + Id;
                AddSignedSignatureProperties(
                   xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                   xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                   xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties, certificate);
                signedXml.AddXadesObject(xadesObject);
                SignLog(lTest, "Dodanie sygnatury Xades");
                try
                {
                    // Failures of ComputeSignature or serialization are caught by this inner try.
                    // They are only logged, when lTest is true, and become an empty string without
                    // a message box.
                    signedXml.ComputeSignature();
                    SignLog(lTest, "Wyliczanie podpisu");
                    // SignatureValue lies outside SignedInfo in XML-DSig, so an Id placed on it
                    // after ComputeSignature is not covered by the computed value.
                    signedXml.SignatureValueId = "SignatureValueId";

                    XmlElement docr = signedXml.GetXml();
                    SignLog(lTest, "Zwrot podpisanego dokumentu");
                    return docr.OuterXml;
                }
                catch (Exception e)
                {
                    SignLog(lTest, "Błąd : " + e.Message);
                    return "";
                }
            }
            catch (Exception e)
            {
                // Failures before signing, such as bad input XML or an unsuitable key, show a
                // message box and also return an empty string, which SignXmlRef treats as failure.
                MessageBox.Show(e.Message+"/"+e.StackTrace, "Bład podpisywania");
                return "";
            }
        }

        /// <summary>
        /// Signs cXml through signxml with logging always on and returns the signed text in cOut.
        /// The result reports whether signxml produced any output. Progress is shown in
        /// Soap.oInfo1, and the block label is logged only when cInfo is not empty.
        /// </summary>
        public static bool SignXmlRef(string cXml, ref string cOut, X509Certificate2 cert, string cInfo, bool lRsa256)
        {
            bool lOk = false;
            Soap.oInfo1.Text = "Podpisywanie dokumentu Xml";
            Soap.oInfo1.Update();
            if (cInfo != "")
            {
                Soap.AddTxt("Podpisywanie bloku :" + cInfo);
            }
            var sXXml = signxml(cXml, cert, true,lRsa256);
            // The declaration appended here is dropped again when LoadXml replaces the document's
            // contents, so on success cOut is only the Signature element's text. On failure
            // nothing is loaded: cOut holds just the UTF-8 declaration and the method returns
            // false.
            XmlDocument xParams = new XmlDocument();
            XmlNode nParams = xParams.CreateXmlDeclaration("1.0", "UTF-8", null);
            xParams.AppendChild(nParams);
            // PreserveWhitespace is set before LoadXml runs, so the whitespace in the signed text
            // survives the reparse and the signature still verifies.
            xParams.PreserveWhitespace = true;
            if (sXXml != "")
            {
                xParams.LoadXml(sXXml);
                lOk = true;
            }
            cOut = xParams.OuterXml;
            return (lOk);
        }

        /// <summary>
        /// Chooses the policy flag in the signXadesBes overload that takes a format: XadesEpes132
        /// makes SignaturePolicyImplied true, and XadesBes makes it false.
        /// </summary>
        public enum XadesFormat
        {
            XadesEpes132,
            XadesBes
        }
    }
}
