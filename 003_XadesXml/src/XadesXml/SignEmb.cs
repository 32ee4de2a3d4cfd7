/*
 * The global alias lets every file name the format enum as XadesFormat without qualifying it. XML
 * documents are signed with an embedded XAdES signature by handing them to SignDss, and a signed
 * file's result is checked through VerifyXml and reported to the window log. SignPriv signs with
 * no dialog: it picks a certificate from the registry setting and the current user's store, then
 * either signs an XML file in place or wraps any file as Base64 inside an enveloping XAdES
 * signature. A custom C14N transform strips leading '?' or BOM characters before canonicalization.
 */
global using XadesFormat = XadesXml.SignEmb.XadesFormat;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace SignEmb
{
    /// <summary>
    /// Przestrzeń nazw SignEmb (using w SignDss.cs i SignBes.cs); format podpisu to XadesXml.SignEmb.XadesFormat.
    /// </summary>
    static class Formaty
    {
    }
}

namespace XadesXml
{
    /// <summary>
    /// Podpis XAdES osadzony w dokumencie (SignDss) i jego weryfikacja (VerifyXml).
    /// </summary>
    public static class SignEmb
    {
        public enum XadesFormat
        {
            XadesBes,
            XadesEpes132,
            XadesPwp,
            XadesDsig256,
            XadesSpr
        }

        /// <summary>
        /// Pure pass-through: the format value is handed unchanged to SignDss.
        /// </summary>
        public static XmlDocument signXadesBes(string cXml, X509Certificate2 cert, XadesFormat format)
        {
            return SignDss.signXadesBes(cXml, cert, format);
        }

        /// <summary>
        /// Sprawdza podpis pliku i opisuje wynik w oknie.
        /// </summary>
        public static SignStat VerifyXml(string cFile)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.PreserveWhitespace = true;
            oDoc.Load(cFile);
            // The document is loaded with whitespace preserved, because reformatting would change
            // the signed bytes and break the digest; LastErr is read only on failure to explain
            // the status.
            SignStat oStat = XadesXml.VerifyXml.SignOk(oDoc, SignedXml.XmlDsigNamespaceUrl);
            if (oStat == SignStat.Ok)
                Soap.AddTxt("Podpis prawidłowy : " + cFile);
            else
                Soap.AddError("Podpis nieprawidłowy (" + oStat + ") : " + cFile + " " + XadesXml.VerifyXml.LastErr);
            return oStat;
        }
    }

    /// <summary>
    /// Podpis XAdES-BES (metoda XadesNetLib): ten sam co SignDss.
    /// </summary>
    public static class SignNet
    {
        /// <summary>
        /// Always signs as XadesBes; the format choice is not exposed here.
        /// </summary>
        public static XmlDocument signXadesBes(string cXml, X509Certificate2 cert)
        {
            return SignDss.signXadesBes(cXml, cert, XadesFormat.XadesBes);
        }
    }

    /// <summary>
    /// Kanonizacja C14N, która pomija znak '?' (lub BOM) przed początkiem dokumentu XML.
    /// </summary>
    public class MyXmlDsigC14NTransform : XmlDsigC14NTransform
    {
        public MyXmlDsigC14NTransform()
        {
        }

        public override void LoadInput(object obj)
        {
            if (obj is Stream)
            {
                // A Stream is read to its end as UTF-8, leading '?' and BOM characters are
                // trimmed, and the text is re-encoded into a fresh stream; e.g. a BOM followed by
                // "<a/>" becomes just "<a/>". Any input other than a Stream passes to the base
                // unchanged.
                string cXml = new StreamReader((Stream)obj, Encoding.UTF8).ReadToEnd().TrimStart('?', '\uFEFF');
                obj = new MemoryStream(Encoding.UTF8.GetBytes(cXml));
            }
            base.LoadInput(obj);
        }
    }

    /// <summary>
    /// Podpis bez okna (CertPriv, CertBin) certyfikatem zapisanym w rejestrze (Software\Gartevik\XadesXml, Cert)
    /// albo pierwszym ważnym certyfikatem z kluczem prywatnym.
    /// </summary>
    public class SignPriv
    {
        private X509Certificate2 Certyfikat()
        {
            string cSerial = "";
            // A missing registry key leaves the serial unset, so the loop below falls back to the
            // first usable certificate.
            using (Microsoft.Win32.RegistryKey oKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Gartevik\XadesXml"))
                if (oKey != null) cSerial = (string)oKey.GetValue("Cert", "");
            X509Store oStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly makes Open fail instead of creating the store when it does not
            // exist.
            oStore.Open(OpenFlags.OpenExistingOnly);
            try
            {
                X509Certificate2 oCert = null;
                // A certificate qualifies only with a private key and a validity period covering
                // now. The first qualifying one is taken, and a later one replaces it only if its
                // serial matches the stored one; e.g. valid A (serial X) then valid B (serial Y)
                // with Y stored gives B, while a stored serial matching neither keeps A.
                foreach (X509Certificate2 c in oStore.Certificates)
                    if (c.HasPrivateKey && c.NotBefore <= DateTime.Now && c.NotAfter >= DateTime.Now && (oCert == null || c.SerialNumber == cSerial))
                        oCert = c;
                if (oCert == null)
                    throw new System.Security.Cryptography.CryptographicException("Certyfikat nie znaleziony.");
                return oCert;
            }
            finally
            {
                // The store is closed on both the return and the throw path.
                oStore.Close();
            }
        }

        /// <summary>
        /// Dokument XML podpisany podpisem XAdES osadzonym.
        /// </summary>
        public void SignXml(string cFile, string cFileOut)
        {
            // The whole file is read as text and signed as XadesBes; the output file is
            // overwritten by Save.
            XmlDocument oDoc = SignDss.signXadesBes(File.ReadAllText(cFile), Certyfikat(), XadesFormat.XadesBes);
            oDoc.Save(cFileOut);
            Util.SaveLog("SignPriv : podpisano " + cFile + " -> " + cFileOut);
        }

        /// <summary>
        /// Dowolny plik podpisany podpisem XAdES otaczającym: treść (Base64) w obiekcie podpisu.
        /// </summary>
        public void SignBin(string cFile, string cFileOut)
        {
            X509Certificate2 oCert = Certyfikat();
            XmlDocument oDoc = new XmlDocument();
            XmlElement oDane = oDoc.CreateElement("Dane");
            oDane.InnerText = Convert.ToBase64String(File.ReadAllBytes(cFile));
            Microsoft.Xades.XadesSignedXml oSigned = new Microsoft.Xades.XadesSignedXml();
            // This Id must equal the fragment in QualifyingProperties.Target below, or the XAdES
            // properties would not point at this signature.
            oSigned.Signature.Id = "SignatureId";
            oSigned.SigningKey = oCert.PrivateKey;
            oSigned.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            // The object Id is built from the file name with spaces turned into underscores
            // because it is referenced as a "#" URI fragment; e.g. "my file.pdf" gives
            // "Dane-my_file.pdf".
            DataObject oObiekt = new DataObject("Dane-" + Path.GetFileName(cFile).Replace(' ', '_'), "", "http://www.w3.org/2000/09/xmldsig#base64", oDane);
            oSigned.AddObject(oObiekt);
            Reference oRef = new Reference("#" + oObiekt.Id) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            oSigned.AddReference(oRef);
            KeyInfo oKey = new KeyInfo();
            oKey.AddClause(new KeyInfoX509Data(oCert));
            oSigned.KeyInfo = oKey;
            Microsoft.Xades.XadesObject oXades = new Microsoft.Xades.XadesObject { Id = "XadesObject" };
            oXades.QualifyingProperties.Target = "#SignatureId";
            // The signing-certificate entry records issuer, serial and GetCertHash, which is the
            // SHA-1 hash of the certificate, hence the SHA-1 digest algorithm URI.
            Microsoft.Xades.Cert oC = new Microsoft.Xades.Cert();
            oC.IssuerSerial.X509IssuerName = oCert.IssuerName.Name;
            oC.IssuerSerial.X509SerialNumber = oCert.SerialNumber;
            oC.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
            oC.CertDigest.DigestValue = oCert.GetCertHash();
            oXades.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(oC);
            oXades.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(
                new Microsoft.Xades.DataObjectFormat { ObjectReferenceAttribute = "#" + oObiekt.Id, MimeType = "application/octet-stream", Encoding = "http://www.w3.org/2000/09/xmldsig#base64" });
            oSigned.AddXadesObject(oXades, "http://www.w3.org/2001/04/xmlenc#sha256");
            // Must run after every reference, object and the XAdES object are added, since only
            // what is present at this point is digested and signed.
            oSigned.ComputeSignature();
            XmlDocument oWynik = new XmlDocument { PreserveWhitespace = true };
            // The Signature element itself becomes the document root, with the Base64 data held
            // inside it, which makes the signature enveloping.
            oWynik.AppendChild(oWynik.ImportNode(oSigned.GetXml(), true));
            oWynik.Save(cFileOut);
            Util.SaveLog("SignPriv : podpisano binarnie " + cFile + " -> " + cFileOut);
        }
    }
}
