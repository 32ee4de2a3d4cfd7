/*
 * A Windows Forms dialog that reads a certificate from a smart card on a background thread, shows
 * its properties in a two-column list view, and on request adds its chain to the current user's
 * Windows certificate stores. Form load starts a BackgroundWorker whose DoWork stores the
 * Chilkat.Cert in certusb and the load result in loadusb. Then RunWorkerCompleted reads both on
 * the UI thread and either fills the list view or reports the error. Install stays disabled until
 * a load succeeds. Status and error lines go to a list box that shares the list view's spot, and
 * only one of the two is visible at a time.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace XadesXml
{
    public class ShowCert: Form
    {
        /// <summary>
        /// Written on the worker thread and read only after the worker completes. It stays null
        /// until DoWork runs, so handlers that use it must not run before then.
        /// </summary>
        private Chilkat.Cert certusb;
        private Chilkat.Csp csp;
        /// <summary>
        /// The result of LoadFromSmartcard. It decides which branch the completion handler takes.
        /// </summary>
        private Boolean loadusb;
        private IContainer components;
        private GroupBox groupBox1;
        private ListBox oList;
        private Button oClose;
        private Button oInstall;
        private ListView oListView;

        public ShowCert()
        {
            InitializeComponent();
            // The button is enabled only in Worker_RunWorkerCompleted after a successful load,
            // because oInstall_Click dereferences certusb without checking it.
            oInstall.Enabled = false;
            AddTextList("Proszę czekać.. Trwa ładowanie danych certyfikatu...");
        }

        /// <summary>
        /// Passing lClear as true empties the list before adding, which starts a fresh log for a
        /// new phase such as installation.
        /// </summary>
        private void AddTextList(String cText, Boolean lClear = false)
        {
            if (lClear)
            {
                oList.Items.Clear();
            }
            oList.Items.Add(cText);
        }

        private void AddError(String cError)
        {
            // Splits on '\r' only, so each line of a multi-line error becomes its own row. For
            // "a\r\nb" the rows are "a" and "\nb".
            foreach (String line in cError.Split( '\r' ))
            {
                AddTextList(line);
            } 
        }

        private void oClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void oInstall_Click(object sender, EventArgs e)
        {
            var lSuccess = true;

            // Swaps the property view for the log list, so install progress replaces the
            // certificate details.
            AddTextList("Instalacja certyfikatu", true);
            oList.Visible = true;
            oListView.Visible = false;

            // Failure is detected through LastMethodSuccess rather than the returned chain, and it
            // ends the install before any store is opened.
            Chilkat.CertChain certChain = certusb.GetCertChain();
            if (!certusb.LastMethodSuccess)
            {
                AddError(certusb.LastErrorText);
                return;
            }

            //
            // Let's see if the chain is complete -- reaches a self-signed root?
            //
            bool reachesRoot = certChain.ReachesRoot;
            // reachesRoot also decides, in the import loop below, whether the last certificate is
            // treated as the root.
            if (reachesRoot)
                AddTextList("Łańcuch certyfikatów dociera do certyfikatu głównego urzędu certyfikacji.");

            //
            // Show all certs in the chain, from the leaf to the root.
            // The root is the last one in the chain if the chain contains a root
            // (i.e. if it's a complete chain all the way to the root).
            //
            Chilkat.Cert cert = null;
            int i;
            int numCerts;
            numCerts = certChain.NumCerts;
            // Index 0 is the certificate loaded from the card. Each later entry is the issuer of
            // the one before it.
            for (i = 0; i < numCerts; i++)
            {
                cert = certChain.GetCert(i);
                AddTextList("Certyfikat: " + Convert.ToString(i) + ": " + cert.SubjectDN + " (" + cert.IssuerDN + ")");
            }

            Chilkat.CertStore storeMy = new Chilkat.CertStore();
            Chilkat.CertStore storeCA = new Chilkat.CertStore();
            Chilkat.CertStore storeRoot = new Chilkat.CertStore();

            Boolean localMachine = false;
            // All three stores must open before any certificate is added. The first failure
            // returns with nothing imported.
            lSuccess = storeMy.OpenWindowsStore("CurrentUser", "My", localMachine);
            if (!lSuccess)
            {
                AddTextList("Błąd otwarcia magazynu certyfikatów bieżącego użytkownika do zapisu.");
                return;
            }

            lSuccess = storeCA.OpenWindowsStore("CurrentUser", "CertificationAuthority", localMachine);
            if (!lSuccess)
            {
                AddTextList("Błąd otwarcia magazynu pośrednich urzędów certyfikacyjnych do zapisu.");
                return;
            }

            lSuccess = storeRoot.OpenWindowsStore("CurrentUser", "Root", localMachine);
            if (!lSuccess)
            {
                AddTextList("Błąd otwarcia magazynu głównych urzędów certyfikacyjnych do zapisu.");
                return;
            }

            Boolean lAllImported = true;
            // Placement by index: with 3 certificates and reachesRoot true, index 0 goes to My,
            // index 1 goes to CertificationAuthority, and index 2 takes the root branch. If
            // reachesRoot is false, indexes 1 and 2 both go to CertificationAuthority.
            for (i = 0; i < numCerts; i++)
            {
                cert = certChain.GetCert(i);
                if (i == 0)
                {
                    // This is a "leaf" (end-entity) -- install to the "MY" store.
                    AddTextList("Dodaję certyfikat: " + cert.SubjectDN);
                    lSuccess = storeMy.AddCertificate(cert);
                    if (!lSuccess)
                    {
                        AddError(storeMy.LastErrorText);
                        lAllImported = false;
                    }
                }
                else
                {
                    Boolean lInstallRoot = false;
                    // Only the last certificate of a chain that reaches a self-signed root enters
                    // this branch, so the root is never placed in the intermediate store.
                    if ((i == (numCerts - 1)) && (reachesRoot))
                    {
                        //
                        // This is the root.  It is not installed into the "Intermediate CA" store.
                        //
                        if (lInstallRoot)
                        {
                            AddTextList("Dodaję certyfikat root: " + cert.SubjectDN);
                            lSuccess = storeRoot.AddCertificate(cert);
                            if (!lSuccess)
                            {
                                AddError(storeRoot.LastErrorText);
                                lAllImported = false;
                            }
                        }
                    }
                    else
                    {
                        //
                        // This is a CA certificate, but not the root.  The root is the last cert in the chain
                        // if the chain is complete, all the way to the root.
                        //
                        AddTextList("Dodaję certyfikat: " + cert.SubjectDN);
                        lSuccess = storeCA.AddCertificate(cert);
                        if (!lSuccess)
                        {
                            AddError(storeCA.LastErrorText);
                            lAllImported = false;
                        }
                    }
                }

                // Gives a per-certificate error line. lAllImported separately keeps any failure
                // for the final summary, so a later success cannot hide an earlier one.
                if (!lSuccess)
                {
                    AddTextList("Błąd importu certyfikatów.");
                }
            }

            // A single summary line: success only if no add failed.
            AddTextList("Import certyikatów zakończony " + ((lAllImported) ? "powodzeniem" : "niepowodzeniem") + ".");
        }

        /// <summary>
        /// Zspis metod AddText, używanych przy wyświetlaniu danych certyfikatu
        /// </summary>
        private void AddText(String cName, String cValue)
        {
            // The first array element fills the name column and the second fills the value column
            // added in Worker_RunWorkerCompleted.
            var oItem = new ListViewItem(new string[] { cName, cValue });
            oListView.Items.Add(oItem);
        }

        private void AddText(String cName, Boolean lValue)
        {
            // Booleans are shown as "tak" or "nie" instead of True or False.
            AddText(cName, ((lValue) ? "tak" : "nie"));
        }

        private void ShowCert_Load(object sender, EventArgs e)
        {
            // Reading the card runs off the UI thread so the form stays responsive.
            // RunWorkerCompleted is raised back on the UI thread, where touching controls is
            // allowed.
            var oWorker = new BackgroundWorker();
            oWorker.DoWork += Worker_DoWork;
            oWorker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            oWorker.RunWorkerAsync();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs once per form load, so the two columns are added only once.
            if (loadusb)
            {
                AddTextList("Certyfikat pobrany....");
                // Day.month.year, for example 05.03.2024 for the fifth of March.
                String cFormat = "dd.MM.yyyy";

                oList.Visible = false;
                oListView.View = View.Details;
                oListView.Visible = true;
                oListView.Columns.Add("Właściwość", 100, HorizontalAlignment.Right);
                oListView.Columns.Add("Wartość", 600);
                AddText("Wystawiony dla", certusb.SubjectDN);
                AddText("Wystawiony przez", certusb.IssuerDN);
                AddText("Ważny od", certusb.ValidFrom.ToString(cFormat));
                AddText("Ważny do", certusb.ValidTo.ToString(cFormat));
                AddText("Numer seryjny", certusb.SerialNumber);
                AddText("HasKeyContainer", certusb.HasKeyContainer);
                AddText("HasPrivateKey", certusb.HasPrivateKey());
                AddText("AuthorityKeyId", certusb.AuthorityKeyId);
                AddText("AvoidWindowsPkAccess", certusb.AvoidWindowsPkAccess);
                AddText("CertVersion", certusb.CertVersion.ToString());
                AddText("CspName", certusb.CspName);
                AddText("OcspUrl", certusb.OcspUrl);
                AddText("Wygasł", certusb.Expired);
                AddText("ExtendedKeyUsage", certusb.ExtendedKeyUsage);
                AddText("PrivateKeyExportable", certusb.PrivateKeyExportable);
                AddText("Revoked", certusb.Revoked);
                AddText("Rfc822Name", certusb.Rfc822Name);
                AddText("SelfSigned", certusb.SelfSigned);
                AddText("SerialDecimal", certusb.SerialDecimal);
                AddText("Sha1Thumbprint", certusb.Sha1Thumbprint);
                AddText("SignatureVerified", certusb.SignatureVerified);
                AddText("Silent", certusb.Silent);
                AddText("SmartCardNoDialog", certusb.SmartCardNoDialog);
                AddText("SubjectAlternativeName", certusb.SubjectAlternativeName);
                AddText("SubjectC", certusb.SubjectC);
                AddText("SubjectCN", certusb.SubjectCN);
                AddText("SubjectE", certusb.SubjectE);
                AddText("SubjectKeyId", certusb.SubjectKeyId);
                AddText("SubjectL", certusb.SubjectL);
                AddText("SubjectO", certusb.SubjectO);
                AddText("SubjectOU", certusb.SubjectOU);
                AddText("SubjectS", certusb.SubjectS);
                AddText("TrustedRoot", certusb.TrustedRoot);
                AddText("UncommonOptions", certusb.UncommonOptions);
                AddText("Version", certusb.Version);
                AddText("X509PKIPathv1", certusb.X509PKIPathv1());

                // Enabled only here, after the view is filled, so installing always acts on a
                // successfully loaded certificate.
                oInstall.Enabled = true;
            }
            else
            {
                // The error is appended under the waiting message. The install button stays
                // disabled.
                AddTextList("Błąd pobierania danych certyfikatu : " + certusb.LastErrorText);
            }
        }

        /// <summary>
        /// Only assigns fields and touches no controls, because this runs on a pool thread.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            certusb = new Chilkat.Cert();
            loadusb = certusb.LoadFromSmartcard("");
            csp = new Chilkat.Csp();
        }

        /// <summary>
        /// Disposes the designer's components container when it exists, then lets the base Form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The list box and the hidden list view sit almost exactly on top of
        /// each other inside the group box, and the Close and Install buttons are anchored to the
        /// bottom corners. It also wires the Click and Load handlers that drive the rest of the
        /// form.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ShowCert));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.oListView = new System.Windows.Forms.ListView();
            this.oList = new System.Windows.Forms.ListBox();
            this.oClose = new System.Windows.Forms.Button();
            this.oInstall = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.oListView);
            this.groupBox1.Controls.Add(this.oList);
            this.groupBox1.Location = new System.Drawing.Point(13, 13);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(628, 296);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Dane certyfikatu";
            // 
            // oListView
            // 
            this.oListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.oListView.GridLines = true;
            this.oListView.HideSelection = false;
            this.oListView.Location = new System.Drawing.Point(5, 19);
            this.oListView.Name = "oListView";
            this.oListView.Size = new System.Drawing.Size(617, 271);
            this.oListView.TabIndex = 1;
            this.oListView.UseCompatibleStateImageBehavior = false;
            this.oListView.Visible = false;
            // 
            // oList
            // 
            this.oList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.oList.FormattingEnabled = true;
            this.oList.Location = new System.Drawing.Point(6, 19);
            this.oList.Name = "oList";
            this.oList.Size = new System.Drawing.Size(616, 264);
            this.oList.TabIndex = 0;
            // 
            // oClose
            // 
            this.oClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.oClose.Image = ((System.Drawing.Image)(resources.GetObject("oClose.Image")));
            this.oClose.Location = new System.Drawing.Point(13, 315);
            this.oClose.Name = "oClose";
            this.oClose.Size = new System.Drawing.Size(126, 31);
            this.oClose.TabIndex = 1;
            this.oClose.Text = "Zamknij";
            this.oClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.oClose.UseVisualStyleBackColor = true;
            this.oClose.Click += new System.EventHandler(this.oClose_Click);
            // 
            // oInstall
            // 
            this.oInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.oInstall.Location = new System.Drawing.Point(520, 315);
            this.oInstall.Name = "oInstall";
            this.oInstall.Size = new System.Drawing.Size(121, 31);
            this.oInstall.TabIndex = 2;
            this.oInstall.Text = "Zainstaluj";
            this.oInstall.UseVisualStyleBackColor = true;
            this.oInstall.Click += new System.EventHandler(this.oInstall_Click);
            // 
            // ShowCert
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(652, 353);
            this.Controls.Add(this.oInstall);
            this.Controls.Add(this.oClose);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ShowCert";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Certyfikat";
            this.Load += new System.EventHandler(this.ShowCert_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

    }
}
