/*
 * Builds a centered dialog with a masked text box and OK and Anuluj buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZaldaRex.Okna
{
    /// <summary>
    /// Okno PIN-u karty: RetVal = true po "OK", PinCode to wpisany PIN.
    /// </summary>
    public class GetPin : Form
    {
        /// <summary>
        /// Stays false unless OK is clicked; cancelling or closing the window leaves it and PinCode
        /// at their defaults.
        /// </summary>
        public bool RetVal;
        public string PinCode = "";
        private TextBox oPin;

        public GetPin()
        {
            Label oInfo = new Label { Text = "Podaj PIN karty:", Location = new Point(12, 12), AutoSize = true };
            oPin = new TextBox { Location = new Point(12, 32), Width = 200, UseSystemPasswordChar = true };
            Button oOk = new Button { Text = "OK", Location = new Point(56, 64), DialogResult = DialogResult.OK };
            Button oCancel = new Button { Text = "Anuluj", Location = new Point(137, 64), DialogResult = DialogResult.Cancel };
            // The PIN is copied only on OK, so callers must check RetVal before using PinCode;
            // Enter reaches this handler through AcceptButton.
            oOk.Click += (s, e) => { RetVal = true; PinCode = oPin.Text; Close(); };
            Controls.AddRange(new Control[] { oInfo, oPin, oOk, oCancel });
            AcceptButton = oOk;
            CancelButton = oCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(226, 100);
            Text = "PIN";
        }
    }
}
