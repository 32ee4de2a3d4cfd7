/*
 * Checks XML signatures and gathers candidate X509 certificates for a KeyInfo. SignOk takes the
 * first X509Certificate element in the given namespace and checks each Signature element against
 * it, stopping at the first failure. Problems come back as SignStat.Error with a message in the
 * static LastErr. BuildBagOfCerts collects certificates embedded in X509Data. When the data names
 * subjects, issuer/serial pairs or key ids, it also narrows the CurrentUser and LocalMachine store
 * contents to match them, and EncodeHexString supplies the hex form that the key-id search needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Permissions;

namespace XadesXml
{
    public static class VerifyXml
    {
        /// <summary>
        /// Shared by all callers and set only on Error results; it is never cleared, so after Ok or
        /// Fail it still holds an older message.
        /// </summary>
        static public string LastErr = ""; // Ostatni komunikat o błędzie


        /// <summary>
        /// Indexed by a 4-bit value 0–15 to give its uppercase hex digit.
        /// </summary>
        static readonly char[] hexValues = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };


        /// <summary>
        /// Both Signature and X509Certificate are looked up in cNs, which defaults to the XML-DSig
        /// namespace.
        /// </summary>
        static public SignStat SignOk(XmlDocument xmlDoc, string cNs = SignedXml.XmlDsigNamespaceUrl)
        {
            SignStat lRet = SignStat.UnKnown;
            try
            {
                // One SignedXml is reused; each LoadXml in the loop replaces the signature it
                // checks.
                SignedXml signedXml = new SignedXml(xmlDoc);
                XmlNodeList oNodeList = xmlDoc.GetElementsByTagName("Signature", cNs);
                if (oNodeList != null)
                {
                    if (oNodeList.Count > 0)
                    {
                        XmlNodeList oCertList = xmlDoc.GetElementsByTagName("X509Certificate", cNs);
                        if (oCertList != null)
                        {
                            if (oCertList.Count > 0)
                            {
                                // Only the first certificate found in the document is used for
                                // every signature. Bad Base64 or certificate data throws, and the
                                // catch turns that into Error.
                                X509Certificate2 xcert = new X509Certificate2(Convert.FromBase64String(oCertList[0].InnerText));
                                if (xcert != null)
                                {
                                    foreach (XmlElement node in oNodeList)
                                    {
                                        signedXml.LoadXml(node);

                                        // Podpis i łańcuch certyfikatu do zaufanego urzędu; pierwszy błędny podpis przesądza o wyniku
                                        lRet = signedXml.CheckSignature(xcert, false) ? SignStat.Ok : SignStat.Fail;
                                        if (lRet != SignStat.Ok) break;
                                    }

                                }
                                else
                                {
                                    lRet = SignStat.Error;
                                    LastErr = "Nie znaleziono żadnego elementu <X509Certificate>";
                                }
                            }
                            else
                            {
                                lRet = SignStat.Error;
                                LastErr = "Pusta lista certyfikatów <X509Certificate>";
                            }
                        }
                        else
                        {
                            lRet = SignStat.Error;
                            LastErr = "Nie znaleziono elementu <X509Certificate>";
                        }
                    }
                    else
                    {
                        lRet = SignStat.Error;
                        LastErr = "Nie znaleziono żadnego elementu <Signature>";
                    }
                }
                else
                {
                    lRet = SignStat.Error;
                    LastErr = "Nie znaleziono elementu <Signature>";
                }

            }
            catch (Exception e)
            {
                // Any exception here, from decoding, loading or checking, becomes Error with its
                // message kept in LastErr.
                lRet = SignStat.Error;
                LastErr = e.Message;
            }
            return lRet;
        }

        /// <summary>
        /// Walks every KeyInfo clause and collects certificates from each X509Data clause in
        /// verification mode; a null keyInfo yields an empty collection.
        /// </summary>
        private static X509Certificate2Collection BuildBagOfCerts(KeyInfo keyInfo)
        {
            X509Certificate2Collection RetVal = new X509Certificate2Collection();
            if (keyInfo != null)
            {
                foreach (KeyInfoClause clause in keyInfo)
                {
                    KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                    if (x509Data != null)
                    {
                        RetVal.AddRange(BuildBagOfCerts(x509Data, CertUsageType.Verification));
                    }
                }
            }
            return RetVal;
        }

        internal static X509Certificate2Collection BuildBagOfCerts(KeyInfoX509Data keyInfoX509Data, CertUsageType certUsageType)
        {
            X509Certificate2Collection bagOfCerts = new X509Certificate2Collection();

            // Only decryption builds this list. There the embedded certificates are not returned
            // directly but turned into issuer/serial pairs to look up in the store.
            ArrayList issuerSerials = (certUsageType == CertUsageType.Decryption ? new ArrayList() : null);

            if (keyInfoX509Data.Certificates != null)
            {
                foreach (X509Certificate2 certificate in keyInfoX509Data.Certificates)
                {
                    switch (certUsageType)
                    {
                        case CertUsageType.Verification:
                            bagOfCerts.Add(certificate);
                            break;

                        case CertUsageType.Decryption:
                            X509IssuerSerial issuerSerial = new X509IssuerSerial();
                            issuerSerial.IssuerName = certificate.IssuerName.Name;
                            issuerSerial.SerialNumber = certificate.SerialNumber;
                            issuerSerials.Add(issuerSerial);
                            break;
                    }
                }
            }

            // With nothing to search by, only the embedded certificates are returned and no store
            // is opened. In decryption mode the list is non-null even when empty, so the stores
            // are always searched.
            if (keyInfoX509Data.SubjectNames == null && keyInfoX509Data.IssuerSerials == null && keyInfoX509Data.SubjectKeyIds == null && issuerSerials == null)
                return bagOfCerts;

            // Asserts code-access permission to open certificate stores for the searches below.
            StorePermission sp = new StorePermission(StorePermissionFlags.OpenStore);
            sp.Assert();

            X509Store[] stores = new X509Store[2];
            // Decryption searches the personal "My" store and verification searches "AddressBook",
            // each for both the current user and the local machine.
            string storeName = (certUsageType == CertUsageType.Decryption ? "My" : "AddressBook");
            stores[0] = new X509Store(storeName, StoreLocation.CurrentUser);
            stores[1] = new X509Store(storeName, StoreLocation.LocalMachine);

            for (int i = 0; i < stores.Length; i++)
            {
                if (stores[i] != null)
                {
                    X509Certificate2Collection foundCerts = null;
                    try
                    {
                        // OpenExistingOnly makes a missing store throw CryptographicException. The
                        // empty catch below then leaves foundCerts null, so that store adds
                        // nothing.
                        stores[i].Open(OpenFlags.OpenExistingOnly);
                        // The certificate set is read before Close and is narrowed after the store
                        // is closed.
                        foundCerts = stores[i].Certificates;
                        stores[i].Close();

                        if (keyInfoX509Data.SubjectNames != null)
                        {
                            // Each Find narrows the previous result, so all criteria must match
                            // together. Passing false keeps expired or untrusted certificates.
                            foreach (string subjectName in keyInfoX509Data.SubjectNames)
                                foundCerts = foundCerts.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false);
                        }

                        if (keyInfoX509Data.IssuerSerials != null)
                        {
                            foreach (X509IssuerSerial issuerSerial in keyInfoX509Data.IssuerSerials)
                            {
                                foundCerts = foundCerts.Find(X509FindType.FindByIssuerDistinguishedName, issuerSerial.IssuerName, false);
                                foundCerts = foundCerts.Find(X509FindType.FindBySerialNumber, issuerSerial.SerialNumber, false);
                            }
                        }

                        if (keyInfoX509Data.SubjectKeyIds != null)
                        {
                            foreach (object subjectKeyId in keyInfoX509Data.SubjectKeyIds)
                            {
                                // SubjectKeyIds holds raw bytes, but the key-id search takes a hex
                                // string; for example, bytes 0x3C 0x0A become "3C0A".
                                string subjectKeyIdentifier = EncodeHexString((byte[])subjectKeyId);
                                foundCerts = foundCerts.Find(X509FindType.FindBySubjectKeyIdentifier, subjectKeyIdentifier, false);
                            }
                        }

                        if (issuerSerials != null)
                        {
                            foreach (X509IssuerSerial issuerSerial in issuerSerials)
                            {
                                foundCerts = foundCerts.Find(X509FindType.FindByIssuerDistinguishedName, issuerSerial.IssuerName, false);
                                foundCerts = foundCerts.Find(X509FindType.FindBySerialNumber, issuerSerial.SerialNumber, false);
                            }
                        }
                    }
                    catch (CryptographicException)
                    {
                    }

                    if (foundCerts != null)
                    {
                        // If a Find throws after the store was read, the partly narrowed set is
                        // still added here.
                        bagOfCerts.AddRange(foundCerts);
                    }
                }
            }
            return bagOfCerts;
        }

        private static string EncodeHexString(byte[] sArray)
        {
            // Encodes the whole array, from index 0 up to its length.
            return EncodeHexString(sArray, 0, (uint)sArray.Length);
        }

        private static string EncodeHexString(byte[] sArray, uint start, uint end)
        {
            string result = null;

            if (sArray != null)
            {
                // Two hex characters per byte in the range [start, end).
                char[] hexOrder = new char[((int)end - (int)start) * 2];
                uint digit;
                for (uint i = start, j = 0; i < end; i++)
                {
                    // High nibble first: for 0x3C, (0x3C & 0xF0) >> 4 = 3 gives '3', then 0x3C &
                    // 0x0F = 12 gives 'C'.
                    digit = (uint)((sArray[i] & 0xf0) >> 4);
                    hexOrder[j++] = hexValues[digit];
                    digit = (uint)(sArray[i] & 0x0f);
                    hexOrder[j++] = hexValues[digit];
                }
                result = new string(hexOrder);
            }
            return result;
        }

    }
}
