/*
 * Runs a single command named by cType on a background worker. The constructor first puts its
 * controls and the command's paths into static fields of Soap and OknoProc, then UstalPolecenie
 * chooses the work and completion handlers and whether a certificate is needed. A signing command
 * starts only on a button click with a certificate selected; any other starts as soon as the form
 * is shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace XadesXml
{
    /// <summary>
    /// Główne okno: lista certyfikatów, dziennik i przycisk; polecenie (cType) wykonuje się w tle
    /// (BackGround) z obsługą zakończenia z OknoProc. Polecenia z podpisem czekają na wybór certyfikatu.
    /// </summary>
    public class Okno : Form
    {
        private string cType;
        private string cSend;
        private string cFile;
        private string cOut;
        private bool lToken;
        /// <summary>
        /// Starts true; Bez clears it for commands that run without choosing a certificate.
        /// </summary>
        private bool lCert = true;
        private DoWorkEventHandler oPraca;
        /// <summary>
        /// Default completion handler, kept by signing commands and replaced by Bez for the others.
        /// </summary>
        private RunWorkerCompletedEventHandler oKoniec = OknoProc.RunWorkerCompleted;
        private BackGround oWorker;

        public Okno(string cType, string cSend, string cFile, string cOut, bool lToken)
        {
            this.cType = cType;
            this.cSend = cSend;
            this.cFile = cFile;
            this.cOut = cOut;
            this.lToken = lToken;
            ClientSize = new Size(584, 375);

            // The controls live in static Soap fields so code outside this form can write to the
            // list and label and enable the button.
            Soap.oCert = new ListBox { Location = new Point(12, 28), Size = new Size(560, 95), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, HorizontalScrollbar = true };
            Soap.oList = new ListBox { Location = new Point(12, 130), Size = new Size(560, 200), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, HorizontalScrollbar = true };
            Soap.oInfo1 = new Label { Location = new Point(12, 343), Size = new Size(440, 20), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Soap.oSign = new Button { Text = "Podpisz", Location = new Point(472, 338), Size = new Size(100, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Soap.oSign.Click += oSign_Click;
            Controls.AddRange(new Control[] { new Label { Text = "Certyfikat :", Location = new Point(12, 8), AutoSize = true }, Soap.oCert, Soap.oList, Soap.oInfo1, Soap.oSign });
            Text = "XadesXml - " + cType;

            Soap.cAdres = cSend;
            Soap.cAdresHtml = cSend;
            OknoProc.sXmlPath = cFile;
            OknoProc.cRetFile = cOut;
            OknoProc.oForm = this;

            // Must run before the lCert check below, because Bez clears lCert for commands that
            // need no certificate.
            UstalPolecenie(cType.ToUpper());
            if (lCert)
            {
                // LoadCert returns the index to preselect; it is applied only if that many entries
                // exist, so an empty list leaves nothing selected.
                int nPoz = CertProc.LoadCert("Cert", true);
                if (Soap.oCert.Items.Count > nPoz)
                    Soap.oCert.SelectedIndex = nPoz;
                Soap.oInfo1.Text = Soap.oCert.Items.Count > 0 ? "Wybierz certyfikat i naciśnij \"Podpisz\"" : "Brak ważnych certyfikatów";
            }
            else
            {
                Soap.oSign.Text = "Wykonaj";
                Soap.oSign.Enabled = false;
                // Commands without a certificate start once the form is shown, with the button
                // disabled.
                Shown += (s, e) => Uruchom();
            }
        }

        /// <summary>
        /// Wybór obsługi polecenia; lCert = false, gdy polecenie nie podpisuje.
        /// </summary>
        private void UstalPolecenie(string cCmd)
        {
            // The constructor passes cType upper-cased, so command names match regardless of case.
            // Commands assigned directly or through Podpis keep lCert true and wait for a
            // certificate; those passed to Bez start at once.
            switch (cCmd)
            {
                case "SEND": oPraca = OknoProc.oSend1DoWork; break;
                case "PITXML":
                case "PITSEND": oPraca = SendPitXml.oSendPitDoWork1; break;
                // CERT, CERTEMB and CERTOUT use cSend as a prefix for the input and output names,
                // while SIGNXML and SIGNXADES read cSend itself and write to cFile.
                case "CERT": oPraca = Podpis(() => Sign.SignFile(cSend + cFile, cSend + cOut)); break;
                // SignFileEmb returns nothing here, so success means the output file exists
                // afterwards.
                case "CERTEMB": oPraca = Podpis(() => { Sign.SignFileEmb(cSend + cFile, cSend + cOut); return File.Exists(cSend + cOut); }); break;
                case "CERTOUT": oPraca = Podpis(() => Sign.SignFileOut(cSend + cFile, cSend + cOut)); break;
                case "SIGNXML": oPraca = Podpis(() => PodpiszXml(oCert => SignEmb.signXadesBes(File.ReadAllText(cSend), oCert, XadesFormat.XadesBes))); break;
                case "SIGNXADES": oPraca = Podpis(() => PodpiszXml(oCert => SignBes.signXadesBes(File.ReadAllText(cSend), oCert, true, true))); break;
                case "SENDJPK": oPraca = SendJpk.oJpkWorker; break;
                case "SENDPKO": oPraca = Podpis(() => Pekao.PkoDef.Przelewy(cSend, Wybrany())); break;
                case "GETPKO": oPraca = Podpis(() => Pekao.PkoDef.Wyciag(cSend, cFile, Wybrany())); break;
                case "SENDSPR": oPraca = eSprSend.oSprWorker; break;
                case "GET": Bez(SendJpk.oGetUpoPitWorker, OknoProc.UpoWorkerCompleted); break;
                case "JPKGET": Bez(SendJpk.oGetUpoJpkWorker, OknoProc.UpoWorkerCompleted); break;
                case "SPRGET": Bez(eSprSend.oGetSprWorker, OknoProc.UpoWorkerCompleted); break;
                case "CHECKJPK": Bez(SendJpk.oCheckJpkWorker, OknoProc.CheckWorkerCompleted); break;
                case "CHECKXML": Bez(SendJpk.oCheckXmlWorker, OknoProc.CheckWorkerCompleted); break;
                case "CHECKXSD":
                case "CHECKFVKSEF": Bez(SendJpk.oCheckXsdWorker, OknoProc.CheckWorkerCompleted); break;
                case "CHECKVAT": Bez(CheckVat.oCheckVatWorker, OknoProc.CheckWorkerCompleted); break;
                case "CHECKKSEF": Bez(KSeF, OknoProc.CheckWorkerCompleted); break;
                // The dialog is run on the form's thread through Invoke, which blocks the worker
                // until the dialog closes.
                case "CERTUSB": Bez((s, e) => Invoke((Action)(() => new ShowCert().ShowDialog())), OknoProc.CheckWorkerCompleted); break;
                case "CERTPRIV":
                // These two commands always end as errors, logging the expected file path.
                case "CERTBIN": Bez((s, e) => { Soap.AddError("Brak pliku do podpisu : " + cSend + cFile); ((BackGround)s).WorkerError = true; }, OknoProc.CheckWorkerCompleted); break;
                // Any other command name is reported as unknown and marked as a worker error.
                default: Bez((s, e) => { Soap.AddError("Nieznane polecenie : " + cType); ((BackGround)s).WorkerError = true; }, OknoProc.CheckWorkerCompleted); break;
            }
        }

        private void Bez(DoWorkEventHandler oObsluga, RunWorkerCompletedEventHandler oZakonczenie)
        {
            oPraca = oObsluga;
            oKoniec = oZakonczenie;
            lCert = false;
        }

        /// <summary>
        /// Turns a signing step into a DoWork handler: a false result or an exception sets
        /// WorkerError, and an exception's message is also logged.
        /// </summary>
        private static DoWorkEventHandler Podpis(Func<bool> fPodpis)
        {
            return (s, e) =>
            {
                try
                {
                    if (!fPodpis()) ((BackGround)s).WorkerError = true;
                }
                catch (Exception ex)
                {
                    Soap.AddError("Błąd podpisu : " + ex.Message);
                    ((BackGround)s).WorkerError = true;
                }
            };
        }

        /// <summary>
        /// SignXml / SignXades: podpis osadzony pliku cSend (SignDss / SignBes) zapisany do cFile.
        /// </summary>
        private bool PodpiszXml(Func<System.Security.Cryptography.X509Certificates.X509Certificate2, System.Xml.XmlDocument> fPodpis)
        {
            var oCert = Wybrany();
            Soap.AddTxt("Podpisywanie pliku : " + cSend);
            fPodpis(oCert).Save(cFile);
            Soap.AddTxt("Zapisano podpisany plik : " + cFile);
            return true;
        }

        /// <summary>
        /// Certyfikat wybrany z listy, zapamiętany jako ostatnio użyty.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 Wybrany()
        {
            // The list entry's text is the lookup key; SelectedItem must not be null, which
            // oSign_Click checks for signing commands before starting.
            var oCert = CertProc.GetCertificate(Soap.oCert.SelectedItem.ToString());
            OknoProc.SaveCert(oCert);
            return oCert;
        }

        /// <summary>
        /// CheckKSeF: logowanie tokenem KSeF (cOut) w kontekście NIP (cFile) pod adresem cSend i metadane
        /// faktur bieżącego miesiąca.
        /// </summary>
        private void KSeF(object sender, DoWorkEventArgs e)
        {
            try
            {
                using (KsefClient oKsef = new KsefClient(cSend))
                {
                    // Result blocks the worker until each asynchronous call finishes; failures
                    // then arrive wrapped, so the catch prefers the inner exception's message.
                    string cDostep = oKsef.GetAccessTokenWithKsefTokenAsync(cOut, cFile).Result;
                    DateTime dTeraz = DateTime.UtcNow;
                    // The range starts at midnight UTC on the first day of the current UTC month
                    // and ends now.
                    QueryInvoicesMetadataResponse oFaktury = oKsef.GetInvoicesMetadataAsync(cDostep, new DateTime(dTeraz.Year, dTeraz.Month, 1, 0, 0, 0, DateTimeKind.Utc), dTeraz).Result;
                    Soap.AddTxt("Faktury bieżącego miesiąca : " + oFaktury.Invoices.Count);
                    // Each invoice is listed as KSeF number, invoice number, issue date as
                    // yyyy-MM-dd or blank, gross amount and currency.
                    foreach (InvoiceMetadata oF in oFaktury.Invoices)
                        Soap.AddTxt(oF.KsefNumber + " | " + oF.InvoiceNumber + " | " + (oF.IssueDate.HasValue ? oF.IssueDate.Value.ToString("yyyy-MM-dd") : "") + " | " + oF.GrossAmount + " " + oF.Currency);
                }
            }
            catch (Exception ex)
            {
                Soap.AddError("Błąd KSeF : " + (ex.InnerException ?? ex).Message);
                ((BackGround)sender).WorkerError = true;
            }
        }

        private void Uruchom()
        {
            // Disabling the button first keeps a second click from starting another worker while
            // one runs.
            Soap.oSign.Enabled = false;
            // A new worker is built for each run, progress reporting is switched on for
            // OknoProc.ProgressChanged, and all handlers are attached before RunWorkerAsync.
            oWorker = new BackGround { WorkerReportsProgress = true };
            oWorker.DoWork += oPraca;
            oWorker.ProgressChanged += OknoProc.ProgressChanged;
            oWorker.RunWorkerCompleted += oKoniec;
            oWorker.RunWorkerAsync();
        }

        private void oSign_Click(object sender, EventArgs e)
        {
            // Once the button reads Zamknij, a click closes the form. For SENDJPK with a card
            // certificate, the worker is swapped for the USB variant only if GetPin confirms;
            // otherwise nothing starts.
            if (Soap.oSign.Text == "Zamknij")
                Close();
            else if (lCert && Soap.oCert.SelectedItem == null)
                MessageBox.Show("Nie wskazano certyfikatu.", "XadesXml");
            else if (cType.ToUpper() == "SENDJPK" && Soap.oCert.SelectedItem.ToString().EndsWith("(SmartCard USB)"))
            {
                // Certyfikat z karty: wysyłka JPK po podaniu PIN-u
                if (OknoProc.GetPin(false)) { oPraca = SendJpk.oJpkWorkerUsb; Uruchom(); }
            }
            else
                Uruchom();
        }
    }
}
