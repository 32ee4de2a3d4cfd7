/*
 * A fixed-size, topmost dialog without a control box that shows a label above a 0 to 100 progress
 * bar. Callers report work done through SetProgress, which clamps its inputs and turns them into a
 * percentage.
 */
using System;
using System.Windows.Forms;

namespace ZaldaRex
{
    public class ProgressForm : Form
    {
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _label = new Label();

        public ProgressForm(string title = "Postęp")
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 420;
            Height = 120;
            TopMost = true;

            _label.AutoSize = false;
            _label.Left = 12;
            _label.Top = 12;
            // ClientSize is read after Width and Height are set, so both controls keep a 12 pixel
            // margin on each side of the client area.
            _label.Width = ClientSize.Width - 24;
            _label.Height = 18;
            _label.Text = "Start...";

            _bar.Left = 12;
            _bar.Top = 40;
            _bar.Width = ClientSize.Width - 24;
            _bar.Height = 20;
            _bar.Minimum = 0;
            _bar.Maximum = 100;
            _bar.Value = 0;

            Controls.Add(_label);
            Controls.Add(_bar);
        }

        // current: ile wykonane, total: wszystkie; message opcjonalny
        public void SetProgress(int current, int total, string message = null)
        {
            // Inputs are clamped before dividing: a total of 0 or less becomes 1, and current is
            // kept between 0 and total. For example, current 3 of total 8 gives 37.5, which
            // Math.Round's default round-to-even turns into 38.
            if (total <= 0) total = 1;
            if (current < 0) current = 0;
            if (current > total) current = total;

            int percent = (int)Math.Round((double)current * 100 / total);
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            _bar.Value = percent;
            // A null message falls back to a generated count and percent text. Like any control
            // update, this must run on the thread that created the form.
            _label.Text = message ?? $"Wykonuję {current} z {total} ({percent}%)";
        }
    }
}
