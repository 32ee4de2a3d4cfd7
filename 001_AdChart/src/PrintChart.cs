/*
 * Shows a print preview of one image, scaled to fit the page margins with its aspect ratio kept.
 * The constructor stores the image, and the PrintPage handler, wired in the designer, draws it for
 * the preview control.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing;

namespace AdChart
{
    public partial class PrintChart : Form
    {
        private Image oImageToPrint;

        public PrintChart(Image oImage)
        {
            InitializeComponent();
            oImageToPrint = oImage;
        }

        private void oClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void oPreview_Click(object sender, EventArgs e)
        {

        }

        private void PrintChart_Load(object sender, EventArgs e)
        {

        }

        private void oDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            Rectangle oPrintRect = e.MarginBounds;

            // A wider image keeps the full margin width: 800x400 (ratio 2.0) in a 600x800 margin
            // (0.75) gets height 400/800*600 = 300. Otherwise the full height is kept and the
            // width shrinks. The top-left corner stays at the margin.
            if (((double)oImageToPrint.Width / oImageToPrint.Height)> ((double)oPrintRect.Width / oPrintRect.Height))
            {
                oPrintRect.Height = (int)((double)oImageToPrint.Height / oImageToPrint.Width * oPrintRect.Width);
            }
            else
            {
                oPrintRect.Width = (int)((double)oImageToPrint.Width / oImageToPrint.Height * oPrintRect.Height);
            }

            e.Graphics.DrawImage(oImageToPrint, oPrintRect);
        }
    }
}
