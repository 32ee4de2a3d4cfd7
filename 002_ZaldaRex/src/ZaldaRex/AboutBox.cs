/*
 * Builds a fixed-size dialog showing the program version and command-line usage, closed by its OK
 * button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ZaldaRex
{
    /// <summary>
    /// Okno "O programie".
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            // The version is read from the executing assembly at run time; UseMnemonic is off so
            // the ampersand in the text shows literally instead of marking an access key.
            Label oInfo = new Label
            {
                Text = "ZaldaRex - wydruki List & Label\nWersja " + Assembly.GetExecutingAssembly().GetName().Version +
                    "\nGartevik Software ITC\n\nUżycie: ZaldaRex.exe <tryb> <plik.xml> | S StartNow | S Start | S Stop | S <plik.xml>",
                Location = new Point(12, 12),
                Size = new Size(360, 100),
                UseMnemonic = false
            };
            // OK also sets DialogResult, so ShowDialog returns OK, and AcceptButton lets Enter
            // trigger it.
            Button oOk = new Button { Text = "OK", Location = new Point(297, 120), DialogResult = DialogResult.OK };
            oOk.Click += (s, e) => Close();
            Controls.Add(oInfo);
            Controls.Add(oOk);
            AcceptButton = oOk;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(384, 155);
            Text = "O programie ZaldaRex";
        }
    }
}
