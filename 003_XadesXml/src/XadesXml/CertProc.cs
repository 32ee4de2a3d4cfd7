/*
 * Builds display lines for the current user's personal certificates so that one can be chosen, and
 * finds a certificate again from its line. SaveCert writes the currently valid store certificates
 * to an XML file, and LoadCert sends lines to Soap.AddTabTxt from up to three sources. LoadCert
 * also returns the position of the certificate whose serial number was saved in the registry. The
 * text made by CertName(X509Certificate2) acts as the key: GetCertificate and IsStoreCertificate
 * compare against it exactly, so a line must be rebuilt the same way, under the same culture, to
 * match.
 */
using System;
using System.Windows.Forms;
using Chilkat;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace XadesXml
{
    public static class CertProc
    {
        public static void SaveCert(string cFileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement nWin = doc.CreateElement("Certificate");

            // Any failure while reading the store is swallowed, so the file is still written,
            // possibly with an empty Certificate root.
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // Only certificates valid right now are written; expired or not-yet-valid ones
                    // are left out.
                    if (certificate.NotBefore <= DateTime.Now && certificate.NotAfter >= DateTime.Now)
                    {
                        XmlElement nCert = doc.CreateElement("Cert");
                        // The element text is the same display line that GetCertificate and
                        // IsStoreCertificate match against.
                        nCert.InnerText = CertName(certificate);
                        nCert.SetAttribute("SerialNum", GetSerialNum(certificate));
                        nCert.SetAttribute("FriendlyName", certificate.FriendlyName);
                        nCert.SetAttribute("Issuer", certificate.Issuer);
                        nCert.SetAttribute("IssuerName", certificate.IssuerName.Name);
                        nCert.SetAttribute("Subject", certificate.Subject);
                        nWin.AppendChild(nCert);
                    }
                }

                store.Close();
            }
            catch { }

            doc.AppendChild(nWin);
            doc.Save(cFileName);
        }

        /// <summary>
        /// Returns the zero-based position, within the lines it adds, of the certificate whose
        /// serial matches the value saved under cKey. Sources are read in a fixed order: Windows
        /// store, then smart card, then the library's store. For example, two valid store
        /// certificates followed by a matching card give 2. If nothing matches, or the key is
        /// absent, the result is 0. If several match, the last one wins.
        /// </summary>
        public static int LoadCert(string cKey, bool lReadUsb, bool lReadCsp = false, bool lReadStore = true, bool lReadStoreCk = false)
        {
            string serialNum = "";
            int idx = 0;
            int nCert = 0;
            Microsoft.Win32.RegistryKey ar = null;
            try
            {
                // When the key cannot be opened, serialNum stays empty and the result falls back
                // to 0 unless a certificate's serial is itself empty.
                ar = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Gartevik\\XadesXml");
            }
            catch { ar = null; }
            if (ar != null)
            {
                serialNum = (string)ar.GetValue(cKey, "");
                ar.Close();
            }

            try
            {
                if (lReadStore)
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.OpenExistingOnly);

                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        if (certificate.NotBefore <= DateTime.Now && certificate.NotAfter >= DateTime.Now)
                        {
                            // The line is added before the serial check, so nCert equals this
                            // entry's position in the list.
                            Soap.AddTabTxt(CertProc.CertName(certificate));
                            if (GetSerialNum(certificate) == serialNum)
                            {
                                idx = nCert;
                            }
                            nCert++;
                        }
                    }

                    store.Close();
                }
                if (lReadUsb)
                {
                    Chilkat.Cert c2 = new Chilkat.Cert();
                    // Only one card certificate is read. When none loads, nCert is not advanced,
                    // so later positions stay aligned with the lines that were added.
                    if (c2.LoadFromSmartcard(""))
                    {
                        Soap.AddTabTxt(CertName(c2, true));
                        if (GetSerialNum(c2) == serialNum)
                        {
                            idx = nCert;
                        }
                        nCert++;
                    }
                    c2.Dispose();

                    // The CSP branch only lists diagnostics, such as provider names, container
                    // count and subject names. These lines are never counted in nCert, so with
                    // lReadCsp set the returned index no longer matches the line position.
                    if (lReadCsp)
                    {
                        Csp csp = new Csp();

                        StringTable providerNames = new StringTable();
                        if (!csp.GetProviders(providerNames))
                        {
                            Soap.AddTabTxt("CSP error : " + csp.LastErrorText);
                        }
                        else
                        {
                            int i;

                            for (i = 0; i < providerNames.Count; i++)
                            {
                                Soap.AddTabTxt("CSP : " + Convert.ToString(i) + ": " + providerNames.StringAt(i));
                            }

                            CertStore certStore = new CertStore();

                            bool local_machine = true;
                            if (!certStore.OpenCurrentUserStore(local_machine))
                            {
                                Soap.AddTabTxt("Store error : " + certStore.LastErrorText);
                            }
                            else
                            {
                                // The provider is fixed to the smart-card provider before the key
                                // containers are enumerated.
                                csp.ProviderName = "Microsoft Base Smart Card Crypto Provider";
                                int numContainers = csp.NumKeyContainers;
                                Soap.AddTabTxt("numContainers = " + Convert.ToString(numContainers));

                                for (i = 0; i < numContainers; i++)
                                {
                                    string entry_containerName = csp.NthKeyContainerName(i);
                                    Chilkat.Cert cert = certStore.FindCertByKeyContainer(entry_containerName);
                                    // LastMethodSuccess is checked because a failed lookup leaves
                                    // cert unusable for this container.
                                    if (certStore.LastMethodSuccess == true)
                                    {
                                        Soap.AddTabTxt("Certificate in reader :  " + cert.SubjectCN);
                                    }
                                }
                            }
                        }
                    }
                }
                if (lReadStoreCk)
                {
                    Chilkat.CertStore certStore = new Chilkat.CertStore();

                    bool local_machine = true;
                    if (certStore.OpenCurrentUserStore(local_machine))
                    {
                        Chilkat.Cert cert = new Chilkat.Cert();
                        int n = certStore.NumCertificates;

                        for (int i = 0; i < n; i++)
                        {
                            cert = certStore.GetCertificate(i);
                            // Only ValidTo is tested here, so certificates that are not yet valid
                            // are still listed from this source.
                            if (cert.ValidTo >= DateTime.Now)
                            {
                                Soap.AddTabTxt(CertName(cert, false));
                                if (GetSerialNum(cert) == serialNum)
                                {
                                    idx = nCert;
                                }
                                nCert++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Soap.AddTabTxt("Error : " + ex.Message);
            }
            return idx;
        }


        #region Metody Statyczna

        private static string GetSerialNum(X509Certificate2 c)
        {
            string sn = "";
            try
            {
                sn = c.SerialNumber;
            }
            catch { sn = ""; }
            return sn;
        }

        /// <summary>
        /// The "(USB)" prefix keeps card and library-store serials apart from Windows store
        /// serials. A value saved from one source therefore cannot match the same serial from
        /// another.
        /// </summary>
        private static string GetSerialNum(Chilkat.Cert cert)
        {
            string sn = "";
            try
            {
                sn = "(USB)" + cert.SerialNumber;
            }
            catch
            {
                sn = "";
            }
            return sn;
        }

        /// <summary>
        /// Builds the subject, the serial and the validity range with ISO dates, plus a source tag
        /// chosen by lUsb. The fixed format keeps the dates independent of the current culture.
        /// </summary>
        public static string CertName(Chilkat.Cert cert, bool lUsb)
        {
            string sn = "";
            string fmt = "dd.MM.yyyy";
            fmt = "yyyy-MM-dd";
            try
            {
                sn = cert.SubjectDN + " serial=" + cert.SerialNumber
                         + ", valid:" + cert.GetValidFromDt().GetAsDateTime(true).ToString(fmt)
                         + " - " + cert.GetValidToDt().GetAsDateTime(true).ToString(fmt);

                sn += (lUsb) ? " (SmartCard USB)" : " (Windows)";
            }
            catch
            {
                // On any failure a fixed invalid-data message replaces the whole line.
                sn = "Nieprawidłowe dane certyfikatu !";
            }
            return sn;
        }

        /// <summary>
        /// The dates use ToShortDateString, so the text depends on the current culture. A name
        /// saved under one culture may not match when it is rebuilt under another.
        /// </summary>
        private static string CertName(X509Certificate2 c)
        {
            string sn = "";
            try
            {
                sn = c.Subject.Replace("%20", " ") + " " + c.NotBefore.ToShortDateString() + " - " + c.NotAfter.ToShortDateString();
            }
            catch
            {
                sn = "Nieprawidłowe dane certyfikatu !";
            }
            return sn;
        }
        /// <summary>
        /// Looks up a store certificate by exact comparison with its CertName line. Unlike the
        /// listing, it applies no validity-date filter. It throws a CryptographicException when
        /// nothing matches, and the store is closed in every case.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificate(string cName)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 c in store.Certificates)
                {
                    if (CertName(c) == cName)
                    {
                        certificate = c;
                        break;
                    }
                }
                // The exception is thrown inside the try, so the finally still closes the store
                // before it propagates.
                if (certificate == null)
                {
                    throw new System.Security.Cryptography.CryptographicException("Certyfikat nie znaleziony.");
                }
            }
            finally
            {
                store.Close();
            }

            return certificate;
        }

        /// <summary>
        /// Uses the same matching as GetCertificate but reports absence as false instead of
        /// throwing. A failure to open the store still propagates.
        /// </summary>
        public static bool IsStoreCertificate(string cName)
        {
            bool lReturn = false;

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 c in store.Certificates)
                {
                    if (CertName(c) == cName)
                    {
                        lReturn = true;
                        break;
                    }
                }
            }
            finally
            {
                store.Close();
            }

            return lReturn;
        }




        #endregion

    }
}
