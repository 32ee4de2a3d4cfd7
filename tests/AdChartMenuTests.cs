/*
 * Drives the chart window Wykres through its private fields and handlers, reached by reflection
 * through Pomoc, and checks its context menu. The menu must open only on a right click, toggle the
 * 3D view and the legend, switch chart types, save to PNG, print, and restore the window's bounds.
 * Menu entries are found by their visible text, so renaming an entry breaks these tests. Dialogs
 * that the actions open are caught by Pomoc.ZOknami, which records their titles and closes them so
 * that modal calls return.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using AdChart;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
	public class AdChartMenuTests
	{
		/// <summary>
		/// Searches the private context menu oMenu depth first for the entry whose Text equals
		/// cTekst, descending into each submenu. It returns null when no entry matches, which
		/// TypWykresuUstawiaLubOdrzuca uses to prove that an entry is absent.
		/// </summary>
		private static MenuItem Pozycja(Wykres oOkno, string cTekst)
		{
			Func<Menu.MenuItemCollection, MenuItem> fSzukaj = null;
			// The delegate is declared before it is assigned so the lambda can call itself on each
			// item's MenuItems. A leaf's empty collection yields null, and FirstOrDefault skips
			// nulls, so the first match in menu order wins.
			fSzukaj = c => c.Cast<MenuItem>().Select(m => m.Text == cTekst ? m : fSzukaj(m.MenuItems)).FirstOrDefault(m => m != null);
			return fSzukaj(Pomoc.Pole<ContextMenu>(oOkno, "oMenu").MenuItems);
		}

		[Fact]
		public void PrawyPrzyciskOtwieraMenu()
		{
			using (Wykres oOkno = new Wykres(""))
			{
				int nIle = 0;
				ContextMenu oMenu = Pomoc.Pole<ContextMenu>(oOkno, "oMenu");
				System.Threading.Timer oZamknij = null;
				// Counts each opening and hides the menu again after 300 ms from a timer thread,
				// marshalled onto the form's thread with BeginInvoke, so that the right-click call
				// below can return.
				oMenu.Popup += (s, e) =>
				{
					nIle++;
					oZamknij = new System.Threading.Timer(o => oOkno.BeginInvoke((Action)(() => Pomoc.Wywolaj(oMenu, "Hide"))), null, 300, -1);
				};
				// The form must be shown so that it has a handle for BeginInvoke and a visible
				// chart for the menu to appear over.
				oOkno.Show();
				// The handler is invoked directly with a null sender; only the button in the
				// MouseEventArgs differs between the two calls, and a left click must leave the
				// count at 0.
				Pomoc.Wywolaj(oOkno, "oChart_MouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, 50, 50, 0));
				Assert.Equal(0, nIle);
				Pomoc.Wywolaj(oOkno, "oChart_MouseUp", null, new MouseEventArgs(MouseButtons.Right, 1, 50, 50, 0));
				Assert.Equal(1, nIle);
				// SourceControl records which control the menu was shown over, and that must be
				// the chart itself.
				Assert.Same(Pomoc.Pole<Chart>(oOkno, "oChart"), oMenu.SourceControl);
			}
		}

		[Fact]
		public void WidokILegendaPrzelaczaja()
		{
			using (Wykres oOkno = new Wykres(""))
			{
				Chart oChart = Pomoc.Pole<Chart>(oOkno, "oChart");
				// The window starts in 3D, as the demo test checks, so one click of this toggle
				// turns 3D off. The legend toggle likewise hides every series from the legend.
				Pozycja(oOkno, "Widok 2D/3D").PerformClick();
				Assert.False(oChart.ChartAreas[0].Area3DStyle.Enable3D);
				Pozycja(oOkno, "Legenda włącz/wyłącz").PerformClick();
				Assert.All(oChart.Series, s => Assert.False(s.IsVisibleInLegend));
			}
		}

		[Fact]
		public void TypWykresuUstawiaLubOdrzuca()
		{
			using (Wykres oOkno = new Wykres(""))
			{
				Chart oChart = Pomoc.Pole<Chart>(oOkno, "oChart");
				// Kagi is not offered for the demo data. The same entry exists once the window is
				// loaded with the four-value points further down, because clicking it there does
				// not throw.
				Assert.Null(Pozycja(oOkno, "Typ wykresu : Kagi"));
				foreach (string cTyp in new[] { "Pie", "Radar", "StackedBar100", "SplineArea", "Funnel", "Point" })
				{
					// Each listed type must be applied to every series, and rendering the chart to
					// an in-memory PNG must not throw for that type.
					Pozycja(oOkno, "Typ wykresu : " + cTyp).PerformClick();
					Assert.All(oChart.Series, s => Assert.Equal(cTyp, s.ChartType.ToString()));
					using (MemoryStream ms = new MemoryStream())
						oChart.SaveImage(ms, ChartImageFormat.Png);
				}
				// Stock is refused for the demo data. Exactly one dialog with the error title must
				// appear, and the series must keep the last applied type, Point.
				var aOkna = Pomoc.ZOknami(() => Pozycja(oOkno, "Typ wykresu : Stock").PerformClick());
				Assert.Equal(new[] { "Błąd wykresu" }, aOkna);
				Assert.Equal(SeriesChartType.Point, oChart.Series[0].ChartType);
			}
			// Each point holds four semicolon-separated Y values, which Candlestick needs. After
			// switching to Candlestick, the Kagi entry exists and applies.
			string cPlik = Pomoc.Plik("<wykres><seria nazwa=\"Kurs\"><punkt etykieta=\"a\">5;1;2;4</punkt><punkt etykieta=\"b\">6;3;4;3</punkt></seria></wykres>");
			using (Wykres oOkno = new Wykres(cPlik))
			{
				Pozycja(oOkno, "Typ wykresu : Candlestick").PerformClick();
				Pozycja(oOkno, "Typ wykresu : Kagi").PerformClick();
				Assert.Equal(SeriesChartType.Kagi, Pomoc.Pole<Chart>(oOkno, "oChart").Series[0].ChartType);
			}
		}

		/// <summary>
		/// Returns a callback for ZOknami that searches a dialog's control tree depth first for a
		/// Button with the given text and clicks it. A dialog without such a button is left for
		/// ZOknami to close.
		/// </summary>
		private static Action<Form> Kliknij(string cPrzycisk)
		{
			Func<Control, Button> fSzukaj = null;
			fSzukaj = c => c is Button && c.Text == cPrzycisk ? (Button)c : c.Controls.Cast<Control>().Select(fSzukaj).FirstOrDefault(b => b != null);
			return f => { Button b = fSzukaj(f); if (b != null) b.PerformClick(); };
		}

		[Fact]
		public void ZapisDoPlikuPng()
		{
			// Works in a fresh empty temporary folder set as the current directory, so the saved
			// file is the only one there and Single can find it. The finally block restores the
			// previous directory for the other tests.
			string cKat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(cKat);
			string cStary = Environment.CurrentDirectory;
			Environment.CurrentDirectory = cKat;
			try
			{
				using (Wykres oOkno = new Wykres(""))
				{
					oOkno.Show();
					// The first save dialog is cancelled and must write nothing. The second is
					// confirmed with its Save button, and the collected titles must include the
					// window's save caption.
					var aOkna = Pomoc.ZOknami(() => Pozycja(oOkno, "Zapisz wykres do pliku").PerformClick(), f => f.DialogResult = DialogResult.Cancel);
					Assert.Empty(Directory.GetFiles(cKat));
					aOkna = Pomoc.ZOknami(() => Pozycja(oOkno, "Zapisz wykres do pliku").PerformClick(), Kliknij("Save"));
					Assert.Contains("Gartevik wykres", aOkna);
					// The PNG is expected at the chart control's own pixel size.
					using (Bitmap oBmp = new Bitmap(Directory.GetFiles(cKat).Single()))
						Assert.Equal(Pomoc.Pole<Chart>(oOkno, "oChart").Size, oBmp.Size);
				}
			}
			finally { Environment.CurrentDirectory = cStary; }
		}

		[Fact]
		public void DrukujPodgladPoziomoIWydrukDoPdf()
		{
			// Counts the files in the PDF folder under HOME before printing. The real print must
			// add exactly one file there, and it may be written later, which is why the loop at
			// the end polls for it.
			string cPdf = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
			int nPdf = Directory.Exists(cPdf) ? Directory.GetFiles(cPdf).Length : 0;
			using (Wykres oOkno = new Wykres(""))
			{
				PrintDocument oDok = Pomoc.Pole<PrintDocument>(oOkno, "oPrintDocument");
				bool lPoziomo = false;
				RectangleF rStrona = RectangleF.Empty;
				Rectangle rMarg = Rectangle.Empty;
				// This extra PrintPage handler tells the two passes apart by the controller's
				// IsPreview. It records the landscape flag from the real print, and the page and
				// margin bounds from the preview.
				oDok.PrintPage += (s, e) =>
				{
					if (!oDok.PrintController.IsPreview) lPoziomo = e.PageSettings.Landscape;
					else { rStrona = e.Graphics.VisibleClipBounds; rMarg = e.MarginBounds; }
				};
				oOkno.Show();
				// oPrint_Click opens a preview dialog. The callback resizes it and clicks its
				// first toolbar button through the protected OnButtonClick, which starts the real
				// print, before ZOknami closes the dialog.
				var aOkna = Pomoc.ZOknami(() => Pomoc.Wywolaj(oOkno, "oPrint_Click", null, EventArgs.Empty), f =>
				{
					f.Bounds = new Rectangle(30, 40, 500, 400);
					ToolBar oBar = f.Controls.OfType<ToolBar>().Single();
					Pomoc.Wywolaj(oBar, "OnButtonClick", new ToolBarButtonClickEventArgs(oBar.Buttons[0]));
				});
				Assert.True(lPoziomo);
				// The preview page must be wider than it is tall, and the margin box must lie
				// inside it.
				Assert.True(rStrona.Width > rStrona.Height);
				Assert.True(rMarg.Right <= rStrona.Width && rMarg.Bottom <= rStrona.Height);
				// Only the preview dialog may have appeared.
				Assert.Single(aOkna);
				// The width of 500 set in the callback must have been stored under the current
				// user's registry key when the dialog closed.
				using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\Gartevik\SelnoviaChartPreview"))
					Assert.Equal(500, (int)oKey.GetValue("Width"));
			}
			// Waits up to 50 × 200 ms, about 10 s, for the folder to exist and for its file count
			// to change.
			for (int i = 0; i < 50 && (!Directory.Exists(cPdf) || Directory.GetFiles(cPdf).Length == nPdf); i++)
				System.Threading.Thread.Sleep(200);
			Assert.Equal(nPdf + 1, Directory.GetFiles(cPdf).Length);
		}

		[Fact]
		public void WydrukDopasowanyDoMarginesow()
		{
			// Calls the print-page handler directly on a white 1100 × 850 bitmap with margins
			// starting at (10,10), 900 wide and 650 tall. Pixel probes then check that the chart
			// was scaled to the margin width with its aspect ratio kept.
			using (Wykres oOkno = new Wykres(""))
			using (Bitmap oStrona = new Bitmap(1100, 850))
			using (Graphics g = Graphics.FromImage(oStrona))
			{
				g.Clear(Color.White);
				Size sz = Pomoc.Pole<Chart>(oOkno, "oChart").Size;
				Rectangle rMarg = new Rectangle(10, 10, 900, 650);
				Pomoc.Wywolaj(oOkno, "oPrintDocument_PrintPage", null, new PrintPageEventArgs(g, rMarg, new Rectangle(0, 0, 1100, 850), new PageSettings()));
				Func<int, int, bool> fBiale = (x, y) => oStrona.GetPixel(x, y).ToArgb() == Color.White.ToArgb();
				// The scaled height is chart height × 900 / chart width. For example, a 600 × 400
				// chart gives a bottom row of 10 + 400 × 900 / 600 = 610. The pixel at x 909, the
				// last column inside the margin, must then be drawn 2 px above that row and white
				// 2 px below it.
				Assert.False(fBiale(909, 10 + sz.Height * 900 / sz.Width - 2));
				Assert.True(fBiale(909, 10 + sz.Height * 900 / sz.Width + 2));
				// Column 911 lies past the margin's right edge at 910 and must stay white.
				Assert.True(fBiale(911, 20));
			}
		}

		[Fact]
		public void PolozenieOknaWracaPrzyStarcie()
		{
			// Bounds set on the first window are expected to be saved when it closes and applied
			// when the next window is shown.
			using (Wykres oOkno = new Wykres(""))
			{
				oOkno.Show();
				oOkno.Bounds = new Rectangle(40, 50, 600, 420);
				oOkno.Close();
			}
			using (Wykres oOkno = new Wykres(""))
			{
				oOkno.Show();
				Assert.Equal(new Rectangle(40, 50, 600, 420), oOkno.Bounds);
			}
		}
	}
}
