/*
 * Builds a test window whose buttons act on the report path currently in the text box, which is
 * read at click time, so edits take effect on the next click. Reading and printing clear the list
 * and write their results into it, and the server button opens a separate Status window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZaldaRex
{
    /// <summary>
    /// Okno testowe: odczyt pliku raportu do listy (ReadXmlList, ReadXml1), wydruk z opisem poleceń w liście
    /// i okno serwera (Status), z którym rozmawia Client.ClientMsg.
    /// </summary>
    public class OknoTest : Form
    {
        private string cParam;
        private string cMode;
        private TextBox oFile;
        private ListBox oList;

        public OknoTest(string cParam, string cMode)
        {
            this.cParam = cParam;
            this.cMode = cMode;
            ClientSize = new Size(484, 365);
            oFile = new TextBox { Text = cParam, Location = new Point(12, 12), Width = 460, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            oList = new ListBox { Location = new Point(12, 40), Size = new Size(460, 280), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, HorizontalScrollbar = true };
            Button oRead = new Button { Text = "Czytaj XML", Location = new Point(12, 330), Width = 90, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Button oRead1 = new Button { Text = "Elementy XML", Location = new Point(108, 330), Width = 90, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Button oPrint = new Button { Text = "Drukuj", Location = new Point(204, 330), Width = 90, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Button oSerwer = new Button { Text = "Serwer", Location = new Point(300, 330), Width = 76, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Button oClose = new Button { Text = "Zamknij", Location = new Point(382, 330), Width = 90, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Lists the raw XML first, then each parsed variable as name, type and value, then
            // each command with its attributes joined as space-separated name=value pairs.
            oRead.Click += (s, e) => Run(() =>
            {
                oList.Items.Clear();
                RaportXml oRaport = new RaportXml(oFile.Text);
                oRaport.ReadXmlList(ref oList);
                oRaport.GetVar().ForEach(v => oList.Items.Add("Zmienna : " + v.Name + " (" + v.Typ + ") = " + v.Val));
                oRaport.GetCmd().ForEach(c => oList.Items.Add("Polecenie : " + c.Cmd + " : " + c.Name + string.Concat(c.Attr.Select(a => " " + a.Name + "=" + a.Val))));
            });
            oRead1.Click += (s, e) => Run(() => { oList.Items.Clear(); new RaportXml(oFile.Text).ReadXml1(ref oList); });
            oPrint.Click += (s, e) => Run(() =>
            {
                oList.Items.Clear();
                // The printing class gets the mode the window was opened with and the list in
                // oObj; afterwards its lErr flag decides whether cErr or a success line is added.
                RaportLl oRap = new RaportLl(this.cMode, oFile.Text);
                oRap.oObj = oList;
                oRap.DoIt(true);
                oList.Items.Add(oRap.lErr ? "Błąd wydruku : " + oRap.cErr : "Wydruk zakończony");
            });
            // Each click opens another non-modal Status window.
            oSerwer.Click += (s, e) => new Status().Show();
            oClose.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { oFile, oList, oRead, oRead1, oPrint, oSerwer, oClose });
            Text = "ZaldaRex - test [" + cMode + "]";
        }

        /// <summary>
        /// Any exception from the action becomes one "Błąd" line in the list instead of propagating
        /// out of the click handler.
        /// </summary>
        private void Run(Action oAkcja)
        {
            try
            {
                oAkcja();
            }
            catch (Exception e)
            {
                oList.Items.Add("Błąd : " + e.Message);
            }
        }
    }
}
