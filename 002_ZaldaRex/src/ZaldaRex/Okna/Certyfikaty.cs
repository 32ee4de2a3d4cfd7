/*
 * Lets the user pick a certificate from a list that holds the current user's personal-store
 * certificates valid right now, plus one certificate read from a smartcard through Chilkat, and
 * hands the choice back to the caller. LoadCert fills the list box and the certyfikaty list in the
 * same order. It also preselects the entry whose serial equals the one saved in the registry. The
 * caller sets ModeCert, shows the form, then reads GetCertyfikat (ModeCert true) or GetCert
 * (false); each stays null if the user cancels or no valid choice is made.
 */
using ZaldaRex;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ZaldaRex.Okna
{
    public class Certyfikaty : Form
    {
        /// <summary>
        /// Kept index-aligned with oList.Items: entry i here belongs to list line i, which
        /// oSet_Click relies on when it picks by SelectedIndex.
        /// </summary>
        private List<Certyfikat> certyfikaty = new List<Certyfikat>();
        private X509Certificate2 cert;
        private Certyfikat certyfikat;
        /// <summary>
        /// Count of entries listed so far; after LoadCert it equals the number of list lines, and
        /// zero makes the constructor disable the Wybierz button.
        /// </summary>
        private int nActPoz;
        /// <summary>
        /// Chooses what oSet_Click returns: true gives a Certyfikat by list position, false looks
        /// up an X509Certificate2 by the selected line's text.
        /// </summary>
        public bool ModeCert;
        private PersistWindowState m_windowState;
        private IContainer components;
        private ListBox oList;
        private Button oSet;
        /// <summary>
        /// Integer persisted under the registry value m_data; 34 is kept when nothing has been
        /// saved yet, because LoadState passes the current value as the default.
        /// </summary>
        private int m_data = 34;
        private Button oCancel;

        public Certyfikaty()
        {
            // Controls must exist before LoadCert adds lines to oList.
            this.InitializeComponent();
            this.InitWindows();
            this.LoadCert();
            if (this.nActPoz == 0)
                this.oSet.Enabled = false;
        }

        private void InitWindows()
        {
            this.m_windowState = new PersistWindowState();
            this.m_windowState.Parent = this;
            this.m_windowState.RegistryPath = "Software\\Gartevik\\WelvaFen";
            this.m_windowState.LoadStateEvent += new PersistWindowState.WindowStateDelegate(this.LoadState);
            this.m_windowState.SaveStateEvent += new PersistWindowState.WindowStateDelegate(this.SaveState);
        }

        private void LoadState(object sender, RegistryKey key)
        {
            // The cast expects an integer stored value; a value of another type would make it
            // throw.
            this.m_data = (int)key.GetValue("m_data", this.m_data);
        }

        private void SaveState(object sender, RegistryKey key)
        {
            key.SetValue("m_data", this.m_data);
        }

        private void LoadCert()
        {
            // Serial saved in the registry value Cert; nWybrany keeps 0, the first entry, unless a
            // listed serial equals it.
            string cCert = "";
            int nWybrany = 0;
            this.nActPoz = 0;
            RegistryKey Reg = null;
            try
            {
                Reg = Registry.CurrentUser.OpenSubKey("Software\\Gartevik\\XadesXml");
            }
            catch
            {
                Reg = null;
            }
            if (Reg != null)
                cCert = (string)Reg.GetValue("Cert", "");
            this.certyfikaty.Clear();
            try
            {
                X509Store x509Store = new X509Store("My", StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 oCert in x509Store.Certificates)
                {
                    // Expired and not-yet-valid certificates are skipped, so list positions count
                    // only the certificates kept.
                    if (oCert.NotBefore <= DateTime.Now && oCert.NotAfter >= DateTime.Now)
                    {
                        this.oList.Items.Add(this.CertName(oCert));
                        // nActPoz still holds the position this entry just got (for example 2 for
                        // the third kept certificate), so the match is recorded before the
                        // increment.
                        if (this.GetSerialNum(oCert) == cCert)
                            nWybrany = this.nActPoz;
                        this.certyfikaty.Add(new Certyfikat(oCert));
                        ++this.nActPoz;
                    }
                }
                x509Store.Close();
            }
            catch
            {
            }
            // A failure opening or reading the store is swallowed; entries added before it stay
            // listed and the smartcard is still tried.
            try
            {
                Chilkat.Cert cert = new Chilkat.Cert();
                if (cert.LoadFromSmartcard(""))
                {
                    this.oList.Items.Add(this.CertName(cert));
                    // Because of the (USB) prefix, a saved value such as (USB)1A2B selects this
                    // card entry and never a store certificate whose serial is 1A2B.
                    if (this.GetSerialNum(cert) == cCert)
                        nWybrany = this.nActPoz;
                    // The wrapper is built from a flag, not from the card object, which is
                    // disposed right after.
                    this.certyfikaty.Add(new Certyfikat(true));
                    ++this.nActPoz;
                }
                cert.Dispose();
            }
            catch
            {
            }
            // Selecting only when something was listed, since setting SelectedIndex to 0 on an
            // empty ListBox throws.
            if (this.nActPoz > 0)
                this.oList.SelectedIndex = nWybrany;
        }

        /// <summary>
        /// Returns the store certificate's serial, or an empty string if reading it throws.
        /// </summary>
        private string GetSerialNum(X509Certificate2 cert)
        {
            string cRet = "";
            try
            {
                cRet = cert.SerialNumber;
            }
            catch
            {
                cRet = "";
            }
            return cRet;
        }

        /// <summary>
        /// The (USB) prefix keeps smartcard serials apart from store serials when compared with the
        /// saved Cert value.
        /// </summary>
        private string GetSerialNum(Chilkat.Cert cert)
        {
            string cRet = "";
            try
            {
                cRet = "(USB)" + cert.SerialNumber;
            }
            catch
            {
                cRet = "";
            }
            return cRet;
        }

        /// <summary>
        /// Builds the display line: subject with %20 turned into spaces, then validity dates in the
        /// current culture's short format. GetCertificate rebuilds this text to find the
        /// certificate again, so the two must stay identical.
        /// </summary>
        private string CertName(X509Certificate2 cert)
        {
            string cRet = "";
            try
            {
                cRet = cert.Subject.Replace("%20", " ") + " " + cert.NotBefore.ToShortDateString() + " - " + cert.NotAfter.ToShortDateString();
            }
            catch
            {
                cRet = "Nieprawidłowe dane certyfikatu !";
            }
            return cRet;
        }

        /// <summary>
        /// Card lines use fixed yyyy-MM-dd dates, include the serial and end with (SmartCard USB).
        /// </summary>
        private string CertName(Chilkat.Cert cert)
        {
            string cRet = "";
            string cFormat = "yyyy-MM-dd";
            try
            {
                cRet = cert.SubjectDN + " serial=" + cert.SerialNumber + ", valid:" + cert.GetValidFromDt().GetAsDateTime(true).ToString(cFormat) + " - " + cert.GetValidToDt().GetAsDateTime(true).ToString(cFormat);
                cRet += " (SmartCard USB)";
            }
            catch
            {
                cRet = "Nieprawidłowe dane certyfikatu !";
            }
            return cRet;
        }

        /// <summary>
        /// Scans the whole personal store, expired certificates included, for the first one whose
        /// CertName equals cName. It throws CryptographicException when none does; the finally
        /// block closes the store either way.
        /// </summary>
        private X509Certificate2 GetCertificate(string cName)
        {
            X509Certificate2 x509Certificate2 = null;
            X509Store x509Store = new X509Store("My", StoreLocation.CurrentUser);
            try
            {
                x509Store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 oCert in x509Store.Certificates)
                {
                    if (this.CertName(oCert) == cName)
                    {
                        x509Certificate2 = oCert;
                        break;
                    }
                }
                if (x509Certificate2 == null)
                    throw new System.Security.Cryptography.CryptographicException("The certificate could not be found.");
            }
            finally
            {
                x509Store.Close();
            }
            return x509Certificate2;
        }

        /// <summary>
        /// Null until oSet_Click succeeds with ModeCert false.
        /// </summary>
        public X509Certificate2 GetCert()
        {
            return this.cert;
        }

        public Certyfikat GetCertyfikat()
        {
            return this.certyfikat;
        }

        private void oCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// On success the form closes; on failure it stays open with a message so the user can
        /// choose again.
        /// </summary>
        private void oSet_Click(object sender, EventArgs e)
        {
            if (this.ModeCert)
            {
                if (this.oList.SelectedIndex >= 0)
                {
                    this.certyfikat = this.certyfikaty[this.oList.SelectedIndex];
                    this.Close();
                }
                else
                    MessageBox.Show("Nieprawidłowy certyfikat lub nie wskazano certyfikatu.");
            }
            else
            {
                try
                {
                    // Uses the selected line's text; if no store certificate yields the same text
                    // the lookup throws, which becomes a null result here.
                    this.cert = this.GetCertificate(this.oList.Text);
                }
                catch (CryptographicException)
                {
                    this.cert = null;
                }
                if (this.cert != null)
                    this.Close();
                else
                    MessageBox.Show("Nieprawidłowy certyfikat.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list is anchored on all four sides so it grows with the window, the buttons stay at
        /// the bottom left, and the form is TopMost.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Certyfikaty));
            this.oList = new System.Windows.Forms.ListBox();
            this.oSet = new System.Windows.Forms.Button();
            this.oCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // oList
            // 
            this.oList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.oList.FormattingEnabled = true;
            this.oList.Location = new System.Drawing.Point(13, 13);
            this.oList.Name = "oList";
            this.oList.Size = new System.Drawing.Size(543, 199);
            this.oList.TabIndex = 0;
            // 
            // oSet
            // 
            this.oSet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.oSet.Location = new System.Drawing.Point(13, 229);
            this.oSet.Name = "oSet";
            this.oSet.Size = new System.Drawing.Size(75, 23);
            this.oSet.TabIndex = 1;
            this.oSet.Text = "Wybierz";
            this.oSet.UseVisualStyleBackColor = true;
            this.oSet.Click += new System.EventHandler(this.oSet_Click);
            // 
            // oCancel
            // 
            this.oCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.oCancel.Location = new System.Drawing.Point(95, 229);
            this.oCancel.Name = "oCancel";
            this.oCancel.Size = new System.Drawing.Size(75, 23);
            this.oCancel.TabIndex = 2;
            this.oCancel.Text = "Anuluj";
            this.oCancel.UseVisualStyleBackColor = true;
            this.oCancel.Click += new System.EventHandler(this.oCancel_Click);
            // 
            // Certyfikaty
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(568, 264);
            this.Controls.Add(this.oCancel);
            this.Controls.Add(this.oSet);
            this.Controls.Add(this.oList);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Certyfikaty";
            this.Text = "Wybierz certyfikat";
            this.TopMost = true;
            this.ResumeLayout(false);

        }
    }
}
