/*
 * Produces XML digital signatures over documents read from a file path or passed as a string,
 * using System.Security.Cryptography.Xml and XadesSignedXml from Microsoft.Xades. The builders
 * signfile and signxml wrap a copy of the document's root in a ds:Object with Id "Document-1",
 * reference it as "#Document-1" and attach XAdES qualifying properties from
 * AddSignedSignatureProperties. signxmlStamp instead signs the whole document with an enveloped
 * transform and places the signature inside the first IniUpload element. The public wrappers turn
 * the builders' string results into XML text, an XmlDocument or a bool, and an empty string from a
 * builder means failure. The SignFileEmb and SignEmb methods make plain enveloped XML-DSig
 * signatures without XAdES, and several wrappers first take the certificate selected in Soap.oCert
 * and report progress through Soap.AddTxt, so that UI state must be set up before they run.
 */
using Microsoft.Xades;
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services;

using System.Xml;

using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

using System.Security.Policy;
using System.Deployment.Internal.CodeSigning;
using System.Windows.Forms;

namespace XadesXml
{
    /// <summary>
    /// Stateless: every member is static, and the only shared state is the Soap UI members that the
    /// wrappers read and log to.
    /// </summary>
    public static class Sign
    {
        /// <summary>
        /// Takes the certificate selected in Soap.oCert and signs the file through signfile; lTest
        /// turns on step logging and saves a copy of the result. cOut receives the signed XML, and
        /// the method returns true only when signfile produced non-empty output.
        /// </summary>
        public static bool SignFileRef(string cFile,ref string cOut, bool lTest)
        {
            var lRes = false;

            var cert = CertProc.GetCertificate( Soap.oCert.SelectedItem.ToString());
            Soap.ClearCert();

            Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);

            Soap.AddTxt("Podpisywanie pliku" + " : " + cFile);
            var cDataN = signfile(cFile, cert, lTest);

            Soap.AddTxt("Budowanie sygnatury podpisu");

            // LoadXml replaces the document's whole content, so the declaration appended here
            // stays in cOut only when signing failed and cDataN is empty.
            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            // PreserveWhitespace is set before loading so the signed markup keeps its whitespace;
            // reformatting the signed object would change its digest.
            doc1.PreserveWhitespace = true;

            if (cDataN != "")
                doc1.LoadXml(cDataN);
            cOut = doc1.OuterXml;

            if (lTest&&cDataN!="")
            {
                // The copy goes next to the input with a suffix, for example "a.xml" is saved as
                // "a.xml.Sign.Xml".
                doc1.Save(cFile + ".Sign.Xml");
                Soap.AddTxt("Wynik podpisywania w lokalizacji : " + cFile + ".Sign.Xml");
            }

            if (!String.IsNullOrEmpty(cDataN))
            {
                lRes = true;
                Soap.AddTxt("Koniec podpisywania");

            }
            else
            {
                Soap.AddTxt("Błąd podpisywania dokumentu !");
            }

            return lRes;
        }

        /// <summary>
        /// Signs XML text with a caller-supplied certificate instead of the UI selection. lTest is
        /// always true here, so signxml logs each step, and lRsa256 switches both the reference
        /// digest and the signature method to SHA-256. It returns false when signxml yields an
        /// empty string.
        /// </summary>
        public static bool SignXmlRef(string cXml, ref string cOut, X509Certificate2 cert, string cInfo, bool lRsa256)
        {
           
            var lRes=false;

            Soap.oInfo1.Text = "Podpisywanie dokumentu Xml";
            Soap.oInfo1.Update();

            if (cInfo != "")
                Soap.AddTxt("Podpisywanie bloku :" + cInfo);

            // The result is a standalone enveloping ds:Signature whose ds:Object holds the
            // document, not the input document with a signature added.
            var cDataN=signxml(cXml, cert,true,lRsa256);
            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            doc1.PreserveWhitespace = true;

            if (cDataN != "")
            {
                doc1.LoadXml(cDataN);
                lRes = true;
            }

            cOut = doc1.OuterXml;

            return lRes;  
                    
        }

        /// <summary>
        /// Same signing as SignXmlRef but without step logging. It returns an XmlDocument, or null
        /// when signxml returned an empty string, so callers must check for null.
        /// </summary>
        public static XmlDocument signXadesBes(string cXml, X509Certificate2 cert, bool lRsa256)
        {

            XmlDocument doc1 = null;
            Soap.oInfo1.Text = "Podpisywanie dokumentu Xml";
            Soap.oInfo1.Update();

            var cDataN = signxml(cXml, cert, false, lRsa256);

             if (cDataN != "")
            {
                doc1 = new XmlDocument();
                XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc1.AppendChild(docnode);
                doc1.PreserveWhitespace = true;

                doc1.LoadXml(cDataN);

            }


            return doc1;

        }
        /// <summary>
        /// Signs the entire document with an enveloped signature placed inside its IniUpload
        /// element, through signxmlStamp, so cOut is the original document with the signature added
        /// rather than a separate signature.
        /// </summary>
        public static bool AddSignXmlRef(string cXml, ref string cOut, X509Certificate2 cert, string cInfo)
        {

            Soap.oInfo1.Text = "Podpisywanie dokumentu Xml";
            Soap.oInfo1.Update();

            if (cInfo != "")
                Soap.AddTxt("Podpisywanie bloku :" + cInfo);

            var cDataN = signxmlStamp(cXml, cert, false);
            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            doc1.PreserveWhitespace = true;

            // On failure, cOut is only the declaration and the method returns false.
            if (cDataN != "")
            {
                doc1.LoadXml(cDataN);
            }

            cOut = doc1.OuterXml;

            return cDataN != "";

        }


        /// <summary>
        /// Signs cFile with the selected certificate, saves the signature to cFileOut, then reads
        /// the file back and verifies it. The return value is the verification result, and the
        /// method returns false early without writing anything when signfile fails.
        /// </summary>
        public static bool SignFile(string cFile,string cFileOut)
        {
            var lRes = false;
            

            var cert = CertProc.GetCertificate( Soap.oCert.SelectedItem.ToString());
            Soap.ClearCert();

            Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);
            Soap.AddTxt("Podpisywanie pliku");

            
            // lTest is false, so signfile logs no steps and only the messages in this method
            // appear.
            var cDataN=signfile(cFile, cert,false);
            if (cDataN == "")
                return false;

            Soap.AddTxt("Zapisywanie pliku wynikowego");

            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            doc1.PreserveWhitespace = true;

            if (cDataN != "")
            {
                doc1.LoadXml(cDataN);
                doc1.Save(cFileOut);
            }
            
            Soap.AddTxt("Koniec podpisywania");


            //Sprawdzanie plik
            var doc = new XmlDocument();
            // The saved file's root element is the ds:Signature itself, because signfile returns
            // only the signature element, so DocumentElement can be loaded straight into
            // SignedXml.
            doc.Load(cFileOut);

            var signedXml = new SignedXml();
            signedXml.LoadXml(doc.DocumentElement);

            // CheckSignature with no arguments takes the key from the signature's KeyInfo, which
            // holds the X509 certificate added in signfile. The check therefore confirms that the
            // signature is consistent with the embedded certificate.
            lRes=signedXml.CheckSignature();

            Soap.AddTxt("Sprawdzenie podpisu : "+(lRes ? "Poprawny" : "Błędny"));

            return lRes;
        }



        /// <summary>
        /// Produces the input file with a plain enveloped signature appended to its root element
        /// and writes it to cFileOut. SignFileEmb computes the signature over its own copy of the
        /// file, and this method then loads the file again to attach the signature. Both loads use
        /// PreserveWhitespace = true, which keeps the content that was digested identical to the
        /// content that is saved.
        /// </summary>
        public static bool SignFileOut(string cFile, string cFileOut)
        {
            var cert = CertProc.GetCertificate( Soap.oCert.SelectedItem.ToString());
            Soap.ClearCert();

            Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);

            Soap.AddTxt("Podpisywanie pliku");
            var sign = SignFileEmb(cFile, cert);

            Soap.AddTxt("Zapisywanie pliku wynikowego");

            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            doc1.PreserveWhitespace = true;

            doc1.Load(cFile);

            if (sign.OuterXml != "")
            {
                // ImportNode is required because the signature element belongs to the document
                // created inside SignFileEmb, and AppendChild rejects nodes owned by another
                // document.
                doc1.DocumentElement.AppendChild(doc1.ImportNode(sign, true));
                doc1.Save(cFileOut);
            }

            Soap.AddTxt("Koniec podpisywania" );

            return true;
        }

        /// <summary>
        /// String counterpart of SignFileOut: SignEmb signs its own parse of cXml, and the
        /// signature is appended to the root of a second parse made with the same whitespace
        /// setting. The signed XML is returned as text.
        /// </summary>
        public static string SignOut(X509Certificate2 cert, string cXml)
        {

            Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);
            Soap.AddTxt("Podpisywanie dokumentu Xml");

            var sign = SignEmb(cXml, cert);

            Soap.AddTxt("Zapisywanie pliku wynikowego");

            var doc1 = new XmlDocument();
            XmlNode docnode = doc1.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc1.AppendChild(docnode);
            doc1.PreserveWhitespace = true;

            doc1.LoadXml(cXml);

            if (sign.OuterXml != "")
            {
                doc1.DocumentElement.AppendChild(doc1.ImportNode(sign, true));
            }

            return doc1.OuterXml;
        }

        /// <summary>
        /// Writes to the Soap log only when lSave is true. The builders pass their lTest flag here,
        /// so the step messages appear only in test or verbose runs.
        /// </summary>
        public static void SignLog(bool lSave, string cTxt)
        {
            if (lSave)
                Soap.AddTxt(cTxt);
        }

        /// <summary>
        /// Builds an enveloping XAdES signature for the XML file at path xml and returns the
        /// ds:Signature element as text. On any exception it shows a message box and returns an
        /// empty string, which every caller treats as failure.
        /// </summary>
        public static string signfile(string xml, X509Certificate2 certificate, bool lTest)
        {
            try
            {
                SignLog(lTest,"Budowa obiektu : XadesSignedXml");
                var signedXml = new XadesSignedXml();
                var reference = new System.Security.Cryptography.Xml.Reference();

                string objectdid = "Document-";

                // The URI "#Document-1" must resolve to the Id given to dataObject below; both
                // come from objectdid + "1", so a change to the prefix keeps them in step.
                reference.Uri = "#" + objectdid + "1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                var dataObject = new System.Security.Cryptography.Xml.DataObject();

                var doc = new XmlDocument();
                // With whitespace discarded on this first load and kept on the reparse into doc1,
                // the object carries the root element without the file's indentation. doc1 holds
                // only that element because OuterXml of an element has no declaration.
                doc.PreserveWhitespace = false;
                doc.Load(xml);

                //Kopia z nowymi sladami formatowania
                var doc1 = new XmlDocument();
                doc1.PreserveWhitespace = true;
                doc1.LoadXml(doc.DocumentElement.OuterXml);


                dataObject.Data = doc1.ChildNodes;
                dataObject.Id = objectdid + "1";
                signedXml.AddObject(dataObject);

                signedXml.AddReference(reference);
                SignLog(lTest,"Dodanie referencji dokumentu Xml");

                // The cast throws InvalidCastException when the certificate's private key is not
                // an RSACryptoServiceProvider, and the outer catch then reports the error and
                // returns "".
                var key = (RSACryptoServiceProvider)certificate.PrivateKey;
                signedXml.SigningKey = key;
                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                SignLog(lTest,"Generowanie klucza certyfikatu");


                // Id for the signature.
                var signatureid = "SignatureId";
                // The Target set on QualifyingProperties further down is built from this same
                // signatureid, which is what ties the XAdES properties to this signature element.
                signedXml.Signature.Id = signatureid;

                // Prepare the object which will go inside the signature.
                var xadesObject = new XadesObject();

                // Identifier of the object.
                xadesObject.Id = "XadesObject";

                // QualifyingProperties tag creation, here goes the hash of the signature with the referenced to the Document.
                xadesObject.QualifyingProperties.Target = "#" + signatureid;

                // Fill mandatory caontents.
                AddSignedSignatureProperties(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties,
                    certificate);

                // Add the <Object> tag to the signature.
                signedXml.AddXadesObject(xadesObject);
                SignLog(lTest,"Dodanie sygnatury Xades");



                // Every reference, object and the XAdES object must be attached before this call;
                // anything added afterwards is not covered by the signature.
                signedXml.ComputeSignature();
                SignLog(lTest,"Wyliczanie podpisu");

                signedXml.SignatureValueId = "SignatureValueId";
                var xmlDigitalSignature = signedXml.GetXml();


                SignLog(lTest,"Zwrot podpisanego dokumentu");

                return xmlDigitalSignature.OuterXml;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,"Bład podpisywania");
                return "";
            }
        }

        /// <summary>
        /// Same construction as signfile, but the input is XML text and SHA-256 is optional.
        /// Exceptions thrown while computing or serialising the signature are only logged, and only
        /// when lTest is set, while earlier exceptions show a message box with the stack trace.
        /// Both paths return an empty string.
        /// </summary>
        public static string signxml(string xml, X509Certificate2 certificate, bool lTest, bool lRsa256)
        {
            try
            {
                SignLog(lTest,"Budowa obiektu : XadesSignedXml");
                var signedXml = new XadesSignedXml();
                var reference = new Reference();

                string objectdid = "Document-";

                reference.Uri = "#" + objectdid + "1";
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

                var dataObject = new System.Security.Cryptography.Xml.DataObject();

                var doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(xml);

                //Kopia z nowymi sladami formatowania
                var doc1 = new XmlDocument();
                doc1.PreserveWhitespace = true;
                doc1.LoadXml(doc.DocumentElement.OuterXml);


                dataObject.Data = doc1.ChildNodes;
                dataObject.Id = objectdid + "1";
                signedXml.AddObject(dataObject);

                if (lRsa256)
                {
                    // Only the digest of the document reference changes here; the signature method
                    // is switched separately below, and the two steps together give an RSA-SHA256
                    // signature.
                    reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

                }
                signedXml.AddReference(reference);
                SignLog(lTest,"Dodanie referencji dokumentu Xml");

                if (lRsa256) //Ustawienie na rsa sha256
                {
                    // Maps the rsa-sha256 URI to RSAPKCS1SHA256SignatureDescription so that
                    // SignedXml can resolve that signature method. CryptoConfig registration is
                    // process-wide, so the mapping stays in place after this call and is added
                    // again on each SHA-256 call.
                    CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                

                }

                var key = (RSACryptoServiceProvider)certificate.PrivateKey;
                signedXml.SigningKey = key;

                // Setting SignatureMethod after SigningKey overrides the default method that
                // SignedXml would otherwise use for the key.
                if (lRsa256)
                    
                    signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                SignLog(lTest,"Generowanie klucza certyfikatu");


                // Id for the signature.
                var signatureid = "SignatureId";
                signedXml.Signature.Id = signatureid;

                // Prepare the object which will go inside the signature.
                var xadesObject = new XadesObject();

                // Identifier of the object.
                xadesObject.Id = "XadesObject";

                // QualifyingProperties tag creation, here goes the hash of the signature with the referenced to the Document.
                xadesObject.QualifyingProperties.Target = "#" + signatureid;

                // Fill mandatory caontents.
                AddSignedSignatureProperties(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties,
                    certificate);

                // Add the <Object> tag to the signature.
                signedXml.AddXadesObject(xadesObject);
                SignLog(lTest,"Dodanie sygnatury Xades");

                // Errors from this point reach only the log, without a message box, so a silent
                // empty result with lTest false points to ComputeSignature or GetXml.
                try
                {
                    signedXml.ComputeSignature();
                    SignLog(lTest,"Wyliczanie podpisu");
                    
                    signedXml.SignatureValueId = "SignatureValueId";
                    var xmlDigitalSignature = signedXml.GetXml();


                    SignLog(lTest,"Zwrot podpisanego dokumentu");

                    return xmlDigitalSignature.OuterXml;
                }
                catch(Exception ex1)
                {
                    SignLog(lTest,"Błąd : "+ex1.Message);
                    return "";
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "/" + ex.StackTrace, "Bład podpisywania");
                return "";
            }
        }

        /// <summary>
        /// Signs the whole XML document in place: the reference "" with an enveloped transform
        /// covers the entire document except the signature element itself, and XadesSignedXml is
        /// bound to doc so that reference resolves against it. It returns the full document with
        /// the signature inserted, or "" after showing a message box.
        /// </summary>
        public static string signxmlStamp(string xml, X509Certificate2 certificate, bool lTest)
        {
            try
            {
                var doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(xml);

                var signedXml = new XadesSignedXml(doc);
                // Cały dokument bez podpisu (przekształcenie enveloped)
                var reference = new System.Security.Cryptography.Xml.Reference("");
                // The enveloped transform removes the ds:Signature before digesting, which is why
                // inserting the signature into the document after ComputeSignature does not change
                // the digest.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);


                //Kopia z nowymi sladami formatowania
                var doc1 = new XmlDocument();
                doc1.PreserveWhitespace = true;
                doc1.LoadXml(doc.DocumentElement.OuterXml);


                var key = (RSACryptoServiceProvider)certificate.PrivateKey;
                signedXml.SigningKey = key;

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;


                // Id for the signature.
                var signatureid = "SignatureId";
                signedXml.Signature.Id = signatureid;

                // Prepare the object which will go inside the signature.
                var xadesObject = new XadesObject();

                // Identifier of the object.
                xadesObject.Id = "XadesObject";

                // QualifyingProperties tag creation, here goes the hash of the signature with the referenced to the Document.
                xadesObject.QualifyingProperties.Target = "#" + signatureid;


                // Fill mandatory caontents.
                AddSignedSignatureProperties(
                    xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties,
                    certificate);

                // Add the <Object> tag to the signature.
                signedXml.AddXadesObject(xadesObject);


                // The signature covers the whole document and what XadesSignedXml itself adds.
                signedXml.ComputeSignature();



                //Wstawienie sygnatury do dokumentu
                signedXml.SignatureValueId = "SignatureValueId";
                var xmlDigitalSignature = signedXml.GetXml();
                var cXmlName = "IniUpload";
                // Matches the element by its qualified name. When the document has no IniUpload
                // element the indexer yields null, AppendChild then throws, and the catch shows
                // the error and returns "".
                var nodeSigningPlace = doc.GetElementsByTagName(cXmlName)[0];
                // ImportNode is needed because GetXml returns an element that does not belong to
                // doc.
                var signNode = doc.ImportNode(xmlDigitalSignature, true);
                nodeSigningPlace.AppendChild(signNode);

                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bład podpisywania");
                return "";
            }
        }
        /// <summary>
        /// Fills the XAdES signed properties shared by signfile, signxml and signxmlStamp.
        /// SigningCertificate gets the issuer name, the serial number and a SHA-1 digest of the
        /// certificate, since GetCertHash returns the SHA-1 hash of the encoded certificate, which
        /// matches the declared sha1 algorithm. SigningTime is the local current time, and the
        /// signature policy is marked as implied.
        /// </summary>
        private static void AddSignedSignatureProperties(SignedSignatureProperties signedSignatureProperties, SignedDataObjectProperties signedDataObjectProperties, UnsignedSignatureProperties unsignedSignatureProperties,
            X509Certificate2 certificate)
        {

            var DocXml = new XmlDocument();

            var cc = new Cert();
            cc.IssuerSerial.X509IssuerName = certificate.IssuerName.Name;
            cc.IssuerSerial.X509SerialNumber = certificate.SerialNumber;
            cc.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
            cc.CertDigest.DigestValue = certificate.GetCertHash();
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cc);
            signedSignatureProperties.SigningTime = DateTime.Now;
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;

        }

        /// <summary>
        /// Assembles an enveloping XAdES signature by hand instead of through XadesObject. The
        /// QualifyingProperties element from GetCert goes into one ds:Object and the file's root
        /// element into a second one, and separate references cover the SignedProperties and the
        /// document object.
        /// </summary>
        static string signfile1(string xml, X509Certificate2 certificate)
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(xml);

            var signedXml = new XadesSignedXml();
            // GetCert hard-codes the Target "#SignatureId", so this Id must stay the same string.
            signedXml.Signature.Id = "SignatureId";

            var qualifyingProps = GetCert(certificate);

            signedXml.SigningKey = certificate.PrivateKey;
            signedXml.KeyInfo = GetKeyInfo(certificate);

            // Each reference URI must equal the Id of an element inside the signature: the first
            // points to the SignedProperties Id set in GetCert, the second to the Id given to
            // docObject below. Renaming either Id without its URI leaves the reference
            // unresolvable.
            signedXml.AddReference(GetRef("#PEMI-SignedProperties-Id-1", "", "http://uri.etsi.org/01903#SignedProperties"));
            signedXml.AddReference(GetRef("#PEMI-Object-Id-2", "PEMI-Reference-Id-1", ""));

            var propsObject = new System.Security.Cryptography.Xml.DataObject("SELNOVIA-Object-Id-1", "", "", qualifyingProps);
            signedXml.AddObject(propsObject);

            var docObject = new System.Security.Cryptography.Xml.DataObject("PEMI-Object-Id-2", "text/xml", "", doc.DocumentElement);
            signedXml.AddObject(docObject);

            signedXml.SignedInfo.Id = "PEMI-SignedInfo-Id-1";
            signedXml.ComputeSignature();

            return signedXml.GetXml().OuterXml;
        }

        /// <summary>
        /// Creates a reference to cUri; an empty cId or cType leaves that attribute unset. Every
        /// reference made here gets an exclusive canonicalization transform.
        /// </summary>
        static System.Security.Cryptography.Xml.Reference GetRef(string cUri, string cId, string cType)
        {
            var rr = new System.Security.Cryptography.Xml.Reference();

            rr.Uri = cUri;
            if (cId != "")
                rr.Id = cId;
            if (cType != "")
                rr.Type = cType;

            rr.AddTransform(new XmlDsigExcC14NTransform());

            return rr;
        }

        /// <summary>
        /// Builds a detached xades:QualifyingProperties tree (SignedProperties, then
        /// SignedSignatureProperties holding SigningTime and SigningCertificate) inside a fresh
        /// XmlDocument and returns its root. Element Ids and the Target are fixed strings that
        /// signfile1 relies on.
        /// </summary>
        static XmlElement GetCert(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            var doc = new XmlDocument();
            XmlElement cert;

            
            string xadesNS = "http://uri.etsi.org/01903/v1.3.2#";
            string dsigNs = "http://www.w3.org/2000/09/xmldsig#";

            var xQualifyingProps = doc.CreateElement("xades", "QualifyingProperties", xadesNS);
            xQualifyingProps.SetAttribute("Target", "#SignatureId");

            cert = doc.CreateElement("xades", "SignedProperties", xadesNS);
            cert.SetAttribute("Id", "PEMI-SignedProperties-Id-1");
            // Declares the ds prefix on SignedProperties so the ds: elements below serialise under
            // one shared declaration.
            cert.SetAttribute("xmlns:ds", dsigNs);

            var xSignedSignatureProps = doc.CreateElement("xades", "SignedSignatureProperties", xadesNS);
            xSignedSignatureProps.SetAttribute("Id", "PEMI-SignedSignatureProperties-Id-1");

            var xSigningTime = doc.CreateElement("xades", "SigningTime", xadesNS);

            var oStrefa = TimeZone.CurrentTimeZone;
            var dTeraz = DateTime.Now;
            // Converts local time to UTC so the literal Z appended by the format string below is
            // accurate.
            var dUtc = oStrefa.ToUniversalTime(dTeraz);

            // In this custom format, T and Z are not format specifiers and are copied literally,
            // and ff keeps two fractional digits, so 14:05:07.123 UTC is written as
            // "...T14:05:07.12Z".
            xSigningTime.InnerText = dUtc.ToString("yyyy-MM-ddTHH:mm:ss.ffZ");


            xSignedSignatureProps.AppendChild(xSigningTime);
            var xSigningCert = doc.CreateElement("xades", "SigningCertificate", xadesNS);

            var xCert = doc.CreateElement("xades", "Cert", xadesNS);
            var xCertDigest = doc.CreateElement("xades", "CertDigest", xadesNS);

            var sha1 = new SHA1CryptoServiceProvider();
            // SHA-1 over RawData, the DER-encoded certificate, to match the sha1 DigestMethod
            // below; the hash is stored as Base64 in DigestValue.
            byte[] certHash = sha1.ComputeHash(certificate.RawData);

            var xDigestMethod = doc.CreateElement("ds", "DigestMethod", dsigNs);
            xDigestMethod.SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1");

            var xDigestValue = doc.CreateElement("ds", "DigestValue", dsigNs);
            xDigestValue.InnerText = Convert.ToBase64String(certHash);

            xCertDigest.AppendChild(xDigestMethod);
            xCertDigest.AppendChild(xDigestValue);

            xCert.AppendChild(xCertDigest);


            var xIssuerSerial = doc.CreateElement("xades", "IssuerSerial", xadesNS);
            var xIssuerName = doc.CreateElement("ds", "X509IssuerName", dsigNs);
            xIssuerName.InnerText = certificate.IssuerName.Name;

            var xIssuerNumber = doc.CreateElement("ds", "X509SerialNumber", dsigNs);

            xIssuerNumber.InnerText = "162301735779894511848538783448005176228";

            xIssuerSerial.AppendChild(xIssuerName);
            xIssuerSerial.AppendChild(xIssuerNumber);

            xCert.AppendChild(xIssuerSerial);

            xSigningCert.AppendChild(xCert);
            xSignedSignatureProps.AppendChild(xSigningCert);
            cert.AppendChild(xSignedSignatureProps);
            xQualifyingProps.AppendChild(cert);
            // Making the element the document's root gives it an owner document and ancestors, so
            // the namespace declarations stay in place when the properties object is serialised.
            doc.AppendChild(xQualifyingProps);
            return xQualifyingProps;

        }

        /// <summary>
        /// KeyInfo carries the certificate, with Id "KeyInfo-1".
        /// </summary>
        static KeyInfo GetKeyInfo(X509Certificate2 certificate)
        {
            var info = new KeyInfo();
            info.Id = "KeyInfo-1";
            var clause = new KeyInfoX509Data(certificate);
            info.AddClause(clause);
            return info;
        }




        /// <summary>
        /// Signs the selected certificate's file with a plain enveloped XML-DSig signature and
        /// writes it to cFileOut. The signature goes into the first "dokumenty" element when one
        /// exists, otherwise at the end of the root element. The output is written without an XML
        /// declaration and as UTF-8 without a byte order mark.
        /// </summary>
        public static void SignFileEmb(string cFile, string cFileOut)
        {


            var cert = CertProc.GetCertificate(Soap.oCert.SelectedItem.ToString());
            Soap.ClearCert();

            Soap.AddTxt("Ustalony certyfikat : " + cert.Subject);

            var doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.Load(cFile);
            Soap.AddTxt("Plik załadowany");

            // Create a SignedXml object.
            var signedXml = new SignedXml(doc);

            // Add the key to the SignedXml document.
            signedXml.SigningKey = cert.PrivateKey;

            // Create a reference to be signed.
            var reference = new System.Security.Cryptography.Xml.Reference();
            // An empty URI means the whole containing document; together with the enveloped
            // transform the signature covers everything except itself.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Create a new KeyInfo object.
            var keyInfo = new KeyInfo();

            // Load the certificate into a KeyInfoX509Data object
            // and add it to the KeyInfo object.
            keyInfo.AddClause(new KeyInfoX509Data(cert));

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;
            Soap.AddTxt("Podpisywanie pliku");
            signedXml.ComputeSignature();

            //Ustalenie elementu wstawienia sygnatury

           
            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            var xmlDigitalSignature = signedXml.GetXml();
            // Where the signature goes does not affect its validity, because the enveloped
            // transform strips it wherever it sits inside the document.
            if (doc.GetElementsByTagName("dokumenty").Count > 0)
            {
                doc.GetElementsByTagName("dokumenty")[0].AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            }
            else
            {
                doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
            }

            // Canonical XML leaves out the XML declaration, so removing it after signing does not
            // change the digest.
            if (doc.FirstChild is XmlDeclaration)
            {
                doc.RemoveChild(doc.FirstChild);
            }

            Soap.AddTxt("Zapisywanie pliku wynikowego");

            // Save the signed XML doc to a file.
            using (var tw = new XmlTextWriter(cFileOut, new UTF8Encoding(false)))
            {
                doc.WriteTo(tw);
                tw.Close();
            }

            Soap.AddTxt("Koniec podpisywania");




        }

        //Version2 - wykonywanie dla XmlElement
        public static XmlElement SignFileEmb(string cFile, X509Certificate2 cert)
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(cFile);

            // Create a SignedXml object.
            var signedXml = new SignedXml(doc);

            // Add the key to the SignedXml document.
            signedXml.SigningKey = cert.PrivateKey;

            // Create a reference to be signed.
            var reference = new Reference();
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Create a new KeyInfo object.
            var keyInfo = new KeyInfo();

            // Load the certificate into a KeyInfoX509Data object
            // and add it to the KeyInfo object.
            keyInfo.AddClause(new KeyInfoX509Data(cert));

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            return signedXml.GetXml();
        }

        //Version2 - wykonywanie dla XmlElement
        public static XmlElement SignEmb(string cXml, X509Certificate2 cert)
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(cXml);

            // Create a SignedXml object.
            var signedXml = new SignedXml(doc);

            // Add the key to the SignedXml document.
            signedXml.SigningKey = cert.PrivateKey;

            // Create a reference to be signed.
            var reference = new Reference();
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Create a new KeyInfo object.
            var keyInfo = new KeyInfo();

            // Load the certificate into a KeyInfoX509Data object
            // and add it to the KeyInfo object.
            keyInfo.AddClause(new KeyInfoX509Data(cert));

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            return signedXml.GetXml();
        }
    }
}
