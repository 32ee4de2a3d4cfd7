/*
 * Static glue between the main window, the background workers and the Soap and Sign helpers. It
 * holds the shared report path, result file, PIN and form handle, and sets Program.nRetCode as
 * each operation advances. On an error, the worker completion handlers turn the sign button into a
 * close button; on success they call CloseApp, which waits, closes the form and exits the process
 * with the current return code. The send handlers sign the report and pass it to Soap, and the UPO
 * commands fetch a confirmation and write it to cRetFile.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace XadesXml
{
    public static class OknoProc
    {
        public static string sXmlPath = "";     // Nazwa pliku raportu Xml z rozszerzeniem
        public static string cRetFile = "";     // Nazwa pliku do którego zapisywany jest wynik dzialania operacji
        /// <summary>
        /// Seconds that RunWorkerCompleted waits before closing; UpoWorkerCompleted passes 0
        /// instead.
        /// </summary>
        public static int nStandardTimeOut = 4;
        public static string cPin = "";         // Pin do ueprownienia operacji certyfikatem
        public static Form oForm = null;        // Uchwyt do okna programu

        /// <summary>
        /// When lStore is true, no dialog appears: it returns true and leaves cPin unchanged.
        /// Otherwise it returns the dialog's result and replaces cPin with the code entered.
        /// </summary>
        public static bool GetPin(bool lStore)
        {
            bool bRetVal = lStore;
            GetPin oPin;

            if (lStore == false)
            {
                oPin = new GetPin();
                oPin.ShowDialog();
                bRetVal = oPin.RetVal;
                OknoProc.cPin = oPin.PinCode;
            }
            return bRetVal;
        }

        public static void AddTekst(string cTekst)
        {
            Soap.AddTxt(cTekst);
        }

        public static void AddError(string cTekst)
        {
            Soap.AddError(cTekst);
        }

        /// <summary>
        /// On error the window stays open and the button turns into a close button. On success the
        /// app closes after nStandardTimeOut seconds.
        /// </summary>
        public static void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            int n = OknoProc.nStandardTimeOut;

            if (((BackGround)sender).WorkerError)
            {
                Soap.AddError("Wystąpił błąd przetwarzania danych !!!!");
                Soap.oSign.Text = "Zamknij";
                Soap.oSign.Enabled = true;
            }
            else
            {
                OknoProc.CloseApp(n, OknoProc.oForm);
            }
        }

        /// <summary>
        /// Same as RunWorkerCompleted, but on success it exits at once without waiting.
        /// </summary>
        public static void UpoWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            int n = 0;

            if (((BackGround)sender).WorkerError)
            {
                Soap.AddError("Wystąpił błąd przetwarzania danych !!!!");
                Soap.oSign.Text = "Zamknij";
                Soap.oSign.Enabled = true;
            }
            else
            {
                OknoProc.CloseApp(n, OknoProc.oForm);
            }
        }

        /// <summary>
        /// Never closes the program: the button becomes a close button whatever the outcome.
        /// </summary>
        public static void CheckWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Soap.oSign.Text = "Zamknij";
            Soap.oSign.Enabled = true;
        }

        /// <summary>
        /// The progress value is ignored; only the certificate control is repainted.
        /// </summary>
        public static void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Soap.oCert.Update();

        }

        /// <summary>
        /// Writes the certificate serial number to the Cert value under the current user's key,
        /// replacing any earlier value.
        /// </summary>
        public static void SaveCert(X509Certificate2 cert)
        {
            Registry.CurrentUser.CreateSubKey(@"Software\Gartevik\XadesXml").SetValue("Cert", cert.SerialNumber);
        }

        public static void SaveCert(Chilkat.Cert cert)
        {
            // The (USB) prefix marks a Chilkat certificate's serial number within the same Cert
            // value that the store overload writes.
            Registry.CurrentUser.CreateSubKey(@"Software\Gartevik\XadesXml").SetValue("Cert", "(USB)" + cert.SerialNumber);
        }

        public static void SaveCertTr(X509Certificate2 cert)
        {
            Registry.CurrentUser.CreateSubKey(@"Software\Gartevik\XadesXml").SetValue("CertTr", cert.SerialNumber);
        }

        public static void GetUpoCmd()
        {
            // Return code 2 is set before the call, so it becomes the exit code if nothing changes
            // it afterwards.
            Program.nRetCode = 2;
            Soap.GetSoapUpo(sXmlPath,cRetFile,false);
        }

        public static void GetSprUpoCmd()
        {
        }

        /// <summary>
        /// Asks the REST host in Soap.cAdres for the status of sXmlPath. On a response, it builds a
        /// dane document with KodOdp, Opis, and either the UPO or the details under Upo. The return
        /// code moves from 5 to 6 only on that path; an exception is also written to UpoErr.Txt in
        /// the working directory.
        /// </summary>
        public static void GetJpkUpoCmd()
        {
            Program.nRetCode = 5;
            Soap.ClearCert();
            Soap.AddTxt("Wysyłanie komunikatu REST API");

            var jpk = new Jpk("");
            jpk.Def.Host = Soap.cAdres;
            Soap.AddTxt("Host:" + jpk.Def.Host);
            try
            {
                var cSt = jpk.GetStatus(sXmlPath);
                if (jpk.Response.Response)
                {
                    Soap.AddTxt("Status : " + jpk.Response.Code);
                    Soap.AddTxt("Opis : " + jpk.Response.Description);
                    XmlDocument oXml = new XmlDocument();
                    var oDeclare = oXml.CreateXmlDeclaration("1.0", "UTF-8", null);
                    oXml.AppendChild(oDeclare);
                    var oRoot = oXml.CreateElement("dane");
                    oRoot.AppendChild(GetXml(oXml, "KodOdp", jpk.Response.Code));
                    oRoot.AppendChild(GetXml(oXml, "Opis", jpk.Response.Description));
                    if (jpk.Response.IsUpo)
                    {
                        oRoot.AppendChild(GetXml(oXml, "Upo", jpk.Response.Upo));
                    }
                    else
                    {
                        oRoot.AppendChild(GetXml(oXml, "Upo", jpk.Response.Details));
                    }

                    oXml.AppendChild(oRoot);

                    // An empty cRetFile skips saving but is still treated as success.
                    if (cRetFile != "")
                    {
                        oXml.Save(cRetFile);
                    }
                    Program.nRetCode = 6;
                    Soap.AddTxt("Koniec pobierania UPO");
                }
                else
                {
                    Soap.AddTxt("Wystąpił bład pobierania statusu sesji : " + cSt);
                }

            }
            catch (Exception ex)
            {
                Soap.AddTxt("Błąd pobierania : " + ex.Message);
                File.WriteAllText(jpk.Def.WorkingDir + "UpoErr.Txt", "Błąd pobierania : " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        static System.Xml.XmlElement GetXml(XmlDocument oXml, string cTag, string cValue)
        {
            var oE = oXml.CreateElement(cTag);
            oE.InnerText = cValue;
            return oE;
        }

        public static void oSend1DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            // Both progress reports are sent before signing starts, so the window shows full
            // progress while signing and sending run.
            worker.ReportProgress(1);

            worker.ReportProgress(100);
            string cSign = "";
            if (Sign.SignFileRef(OknoProc.sXmlPath, ref cSign, false))
            {
                // Code 4 covers the send and changes to 6 once SendSoapTxt returns. If signing
                // fails, the earlier code stays.
                Program.nRetCode = 4;
                Soap.SendSoapTxt(cSign, cRetFile);
                Program.nRetCode = 6;
            }
        }

        public static void oSend2DoWork(object sender, DoWorkEventArgs e)
        {
            // Signs into a .Xades.Xml file next to the report and sends that file. Unlike
            // oSend1DoWork, this method never sets code 6.
            if (Sign.SignFile(OknoProc.sXmlPath, OknoProc.sXmlPath + ".Xades.Xml"))
            {
                Program.nRetCode = 4;
                Soap.SendSoapFile(sXmlPath + ".Xades.Xml", cRetFile);
            }
        }

        /// <summary>
        /// The wait runs on the calling thread. The exit code is set before Application.Exit, and
        /// the final Environment.Exit ends the process with it even if other threads are still running.
        /// </summary>
        public static void CloseApp(int nSec, Form oForm)
        {
            Soap.oInfo1.Text = "Wyjście programu";
            Soap.oInfo1.Update();
            Thread.Sleep(1000 * nSec);
            if (oForm != null)
            {
                oForm.Close();
            }
            Environment.ExitCode = Program.nRetCode;
            Application.Exit();
            Environment.Exit(Program.nRetCode);
        }


    }
}
