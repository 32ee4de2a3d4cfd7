/*
 * Shows a chart in a form, taken either from an XML file passed to the constructor or from
 * built-in demo data, and lets the user change it through a right-click menu, save it as PNG, or
 * print it. The constructor fills the chart first and builds the menu afterwards, because the menu
 * depends on oXml's series count. Printing goes through one shared oPrintDocument: the preview
 * dialog drives PrintPage, which renders the current chart to a bitmap each time. Two
 * PersistWindowState objects store one integer each in the registry, one for this form and one for
 * the preview dialog.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;

namespace AdChart
{
	public partial class Wykres : Form
	{

		/// <summary>
		/// Integer saved and restored for the main form through LoadState and SaveState.
		/// </summary>
		private int m_data = 34;
		/// <summary>
		/// Integer saved and restored for the preview dialog through LoadStatePr and SaveStatePr.
		/// </summary>
		private int mp_data = 34;

		/// <summary>
		/// Linked to this form; raises the load and save events handled by LoadState and SaveState.
		/// </summary>
		private PersistWindowState m_windowState;
		private PersistWindowState mp_windowState;

		/// <summary>
		/// Filled by InitMenu and shown by oChart_MouseUp.
		/// </summary>
		private ContextMenu oMenu = new ContextMenu();		
		private XmlChart oXml = new XmlChart();

		public Wykres(string cFile)
		{
			InitializeComponent();
			InitWindows();

			oInfo.Text = ""; 
		
			// A null cFile also ends up in the demo branch, because File.Exists returns false for
			// null.
			if (cFile != "" && File.Exists(cFile))
			{
				oXml.Load(cFile);
				oXml.SetChart(oChart);

				// The input file is deleted once it has been applied to the chart, so the same
				// path cannot be reopened.
				File.Delete(cFile);
			}
			else
			{
				MapDemo();
			}

			// Must run after the chart is filled, because InitMenu asks oXml for its series count.
			InitMenu();

			oChart.MouseUp += new MouseEventHandler(oChart_MouseUp);

			// not used at the moment :
			oZoomIn.Visible = false;
			oZoomOut.Visible = false;
			oPdf.Visible = false;
		}

		void oPdf_Click(object sender, EventArgs e)
		{
			// Turns fixed PDF paths into JPEG thumbnails; in the second call %d in the output name
			// is the page-number placeholder.
			GhostscriptSharp.GhostscriptWrapper.GeneratePageThumb(@"C:\temp\test.pdf", @"C:\temp\test.jpg", 1, 100, 100);
			GhostscriptSharp.GhostscriptWrapper.GeneratePageThumbs(@"C:\temp\test.pdf", @"C:\temp\wynik%d.jpg", 1, 15, 100, 100);
		}

		void oChart_MouseUp(object sender, MouseEventArgs e)
		{
			// Only the right button opens the menu, placed at the click point in chart
			// coordinates.
			if (e.Button == MouseButtons.Right)
				oMenu.Show(oChart, e.Location);
		}

		private void oClose_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void  InitMenu()
		{
			// Every item except the last is handled by MenuClick, which decides what to do from
			// the item text, so renaming an item changes its behaviour.
			oMenu.MenuItems.Add(new MenuItem("Widok 2D/3D", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Legenda włącz/wyłącz", MenuClick));
			oMenu.MenuItems.Add("-");
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Area",MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Bar", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Column", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Funnel", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Line", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Pie", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Polar", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Radar", MenuClick));
			oMenu.MenuItems.Add(new MenuItem("Typ wykresu : Spline", MenuClick));
			oMenu.MenuItems.Add("-");

			MenuItem oSub1 = new MenuItem("Wykresy rozszerzone");
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : Bubble", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : ErrorBar", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : FastLine", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : FastPoint", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : Point", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : Pyramid", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : Range", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : RangeBar", MenuClick));
			oSub1.MenuItems.Add(new MenuItem("Typ wykresu : RangeColumn", MenuClick));

			oMenu.MenuItems.Add(oSub1);

			// The submenu with Kagi, PointAndFigure, Renko and ThreeLineBreak is added only when
			// oXml.IleSerii() returns exactly 1.
			if (oXml.IleSerii() == 1)
			{
				MenuItem oSub2 = new MenuItem("Wykresy specjalne");
				oSub2.MenuItems.Add(new MenuItem("Typ wykresu : Kagi", MenuClick));
				oSub2.MenuItems.Add(new MenuItem("Typ wykresu : PointAndFigure", MenuClick));
				oSub2.MenuItems.Add(new MenuItem("Typ wykresu : Renko", MenuClick));
				oSub2.MenuItems.Add(new MenuItem("Typ wykresu : ThreeLineBreak", MenuClick));

				oMenu.MenuItems.Add(oSub2);
			}

			MenuItem oSub3 = new MenuItem("Wykresy dodatkowe");
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : Doughnut", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : BoxPlot", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : Candlestick", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : SplineArea", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : SplineRange", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedArea", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedArea100", MenuClick));			
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedBar", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedBar100", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedColumn", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StackedColumn100", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : StepLine", MenuClick));
			oSub3.MenuItems.Add(new MenuItem("Typ wykresu : Stock", MenuClick));

			oMenu.MenuItems.Add(oSub3);
			
			oMenu.MenuItems.Add("-");
			oMenu.MenuItems.Add(new MenuItem("Zapisz wykres do pliku", MenuClickSave));
		}

		private void MenuClick(object sender, EventArgs e)
		{
			MenuItem oItem = (MenuItem)sender;
			if (oItem == null) return;
			
			// The checks run in order: 3D toggle, legend toggle, then any text with a colon;
			// separators and submenu headers match none of them and do nothing.
			if (oItem.Text.Contains("2D/3D"))
			{
				foreach (ChartArea oArea in oChart.ChartAreas)
				{
					// Toggles each chart area on its own, so areas that started out different stay
					// different.
					oArea.Area3DStyle.Enable3D = !oArea.Area3DStyle.Enable3D;
				}
				return;
			}

			if (oItem.Text.Contains("Legenda"))
			{
				foreach (Series oLegs in oChart.Series)
				{
					oLegs.IsVisibleInLegend = !oLegs.IsVisibleInLegend;
				}

				return;
			}

			if (oItem.Text.Contains(":"))
			{
				// Takes the trimmed text after the first colon, e.g. "Typ wykresu : StackedBar100"
				// gives "StackedBar100"; the comparisons below are exact, so that text does not
				// also match "StackedBar".
				string cText = oItem.Text.Substring(oItem.Text.IndexOf(":") + 1).Trim();
				// Column stays the result when the text matches no name below.
				SeriesChartType stChart = SeriesChartType.Column;
				
				if (cText == "Area") stChart = SeriesChartType.Area;
				
				if (cText == "Bar") stChart = SeriesChartType.Bar;

				if (cText == "BoxPlot") stChart = SeriesChartType.BoxPlot;

				if (cText == "Bubble") stChart = SeriesChartType.Bubble;
				
				if (cText == "Candlestick") stChart = SeriesChartType.Candlestick;
				
				if (cText == "Column") stChart = SeriesChartType.Column;
				
				if (cText == "Doughnut") stChart = SeriesChartType.Doughnut;
				
				if (cText == "ErrorBar") stChart = SeriesChartType.ErrorBar;
				
				if (cText == "FastLine") stChart = SeriesChartType.FastLine;
				
				if (cText == "FastPoint") stChart = SeriesChartType.FastPoint;

				if (cText == "Funnel") stChart = SeriesChartType.Funnel;
				
				if (cText == "Kagi") stChart = SeriesChartType.Kagi;
				
				if (cText == "Line") stChart = SeriesChartType.Line;
				
				if (cText == "Pie") stChart = SeriesChartType.Pie;
				
				if (cText == "Point") stChart = SeriesChartType.Point;
				
				if (cText == "PointAndFigure") stChart = SeriesChartType.PointAndFigure;
				
				if (cText == "Polar") stChart = SeriesChartType.Polar;
				
				if (cText == "Pyramid") stChart = SeriesChartType.Pyramid;
				
				if (cText == "Radar") stChart = SeriesChartType.Radar;
				
				if (cText == "Range") stChart = SeriesChartType.Range;
				
				if (cText == "RangeBar") stChart = SeriesChartType.RangeBar;
				
				if (cText == "RangeColumn") stChart = SeriesChartType.RangeColumn;
				
				if (cText == "Renko") stChart = SeriesChartType.Renko;
				
				if (cText == "Spline") stChart = SeriesChartType.Spline;
				
				if (cText == "SplineArea") stChart = SeriesChartType.SplineArea;
				
				if (cText == "SplineRange") stChart = SeriesChartType.SplineRange;
				
				if (cText == "StackedArea") stChart = SeriesChartType.StackedArea;
				
				if (cText == "StackedArea100") stChart = SeriesChartType.StackedArea100;
				
				if (cText == "StackedBar") stChart = SeriesChartType.StackedBar;
				
				if (cText == "StackedBar100") stChart = SeriesChartType.StackedBar100;
				
				if (cText == "StackedColumn") stChart = SeriesChartType.StackedColumn;
				
				if (cText == "StackedColumn100") stChart = SeriesChartType.StackedColumn100;
				
				if (cText == "StepLine") stChart = SeriesChartType.StepLine;
				
				if (cText == "Stock") stChart = SeriesChartType.Stock;
				
				if (cText == "ThreeLineBreak") stChart = SeriesChartType.ThreeLineBreak;
				
				try
				{
					// Assigns the same type to every series; if one assignment throws, the series
					// before it keep the new type and the rest keep the old one.
					foreach (Series oSer in oChart.Series)
					{
						oSer.ChartType = stChart;
					}
				}
				catch(Exception e1)
				{
					MessageBox.Show("Ten typ wykresu nie może być zastosowany do rych danych !\n" + e1.Message, "Błąd wykresu");
				}
			}
		}

		private void MenuClickSave(object sender, EventArgs e)
		{
			try
			{
				using (SaveFileDialog saveFileDialog1 = new SaveFileDialog())
				{
					saveFileDialog1.Filter = "PNG (*.png)|*.png";
					saveFileDialog1.FileName = "wykres";
			
					// The chart is rendered to PNG in memory before the dialog opens, so the saved
					// image shows the chart as it was when the item was clicked.
					MemoryStream stream = new MemoryStream();
					oChart.SaveImage(stream, ChartImageFormat.Png);

					Image loaded = new Bitmap(stream);
					if (loaded != null)
					{
						using (loaded)
						{
							if (saveFileDialog1.ShowDialog() == DialogResult.OK)
							{
								// The user's chosen path is used as given; the filter only
								// suggests the .png extension.
								loaded.Save(saveFileDialog1.FileName);
								MessageBox.Show("Plik zapisany: " + saveFileDialog1.FileName, "Gartevik wykres",
													MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							}
						}
					}
				}
			}
			catch(Exception oE)
			{
				// Any failure while rendering, decoding or writing the file ends up in this
				// message box.
				MessageBox.Show("Błąd zapisywania mapy: " + oE.Message, "Gartevik map",
									MessageBoxButtons.OK, MessageBoxIcon.Error); 
			}
			
		}

		private void InitWindows()
		{
			m_windowState = new PersistWindowState();

			m_windowState.Parent = this;
			// The form and the preview dialog use different registry paths, so their values named
			// "m_data" do not overwrite each other.
			m_windowState.RegistryPath = @"Software\Gartevik\SelnoviaChart";

			m_windowState.LoadStateEvent += new PersistWindowState.WindowStateDelegate(LoadState);
			m_windowState.SaveStateEvent += new PersistWindowState.WindowStateDelegate(SaveState);

			mp_windowState = new PersistWindowState();

			mp_windowState.Parent = this.oPreview;
			mp_windowState.RegistryPath = @"Software\Gartevik\SelnoviaChartPreview";

			mp_windowState.LoadStateEvent += new PersistWindowState.WindowStateDelegate(LoadStatePr);
			mp_windowState.SaveStateEvent += new PersistWindowState.WindowStateDelegate(SaveStatePr);

			// Mono: przycisk drukowania w podglądzie (Tag 0) sam nie drukuje, a podgląd zostawia
			// w dokumencie swój PrintController.
			foreach (Control oBar in oPreview.Controls)
				if (oBar is ToolBar)
					((ToolBar)oBar).ButtonClick += (s, e) =>
					{
						// Tag is boxed, so 0.Equals(tag) is true only for an int 0 and quietly
						// ignores null or other tags; all other toolbar buttons keep their normal
						// behaviour.
						if (!0.Equals(e.Button.Tag)) return;
						// Without a standard controller, Print would reuse the preview controller
						// and the output would not go to the printer.
						oPrintDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
						oPrintDocument.Print();
					};

			// Mono: podgląd bierze rozmiar strony z PaperSize i pomija Landscape, więc stronę podglądu
			// układamy poziomo sami; wydruk zostaje poziomy.
			oPrintDocument.QueryPageSettings += (s, e) =>
			{
				// Runs only for landscape pages during preview; on a real print IsPreview is
				// false, so the printer still gets the Landscape flag unchanged.
				if (!oPrintDocument.PrintController.IsPreview || !e.PageSettings.Landscape) return;
				// Swaps the paper's width and height and clears Landscape, e.g. A4 at 827 x 1169
				// becomes 1169 x 827 portrait, which gives the same horizontal page.
				e.PageSettings.PaperSize = new System.Drawing.Printing.PaperSize(e.PageSettings.PaperSize.PaperName, e.PageSettings.PaperSize.Height, e.PageSettings.PaperSize.Width);
				e.PageSettings.Landscape = false;
			};
		}

		private void LoadState(object sender, RegistryKey key)
		{
			// The value read back is cast to int, which matches the int that SaveState writes; if
			// the value is missing, the current field value is kept.
			m_data = (int)key.GetValue("m_data", m_data);
		}

		private void SaveState(object sender, RegistryKey key)
		{
			key.SetValue("m_data", m_data);
		}

		private void LoadStatePr(object sender, RegistryKey key)
		{
			// Reads the same value name as LoadState, but from the preview dialog's registry key.
			mp_data = (int)key.GetValue("m_data", mp_data);
		}

		private void SaveStatePr(object sender, RegistryKey key)
		{
			key.SetValue("m_data", mp_data);
		}

		private void oZoomIn_Click(object sender, EventArgs e)
		{

		}

		private void oZoomOut_Click(object sender, EventArgs e)
		{

		}

		private void oPrint_Click(object sender, EventArgs e)
		{
			// Set again on every click, before the preview dialog starts rendering pages through
			// oPrintDocument.
			this.oPrintDocument.DefaultPageSettings.Landscape = true;
			this.oPreview.ShowDialog();
		}

		void oPrintDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
		{
			MemoryStream stream = new MemoryStream();
			// The chart is rendered again for each printed page, so preview and print show its
			// current type, 3D setting and legend.
			oChart.SaveImage(stream, ChartImageFormat.Bmp);
			
			Image oImage = new Bitmap(stream);
			Rectangle oRect = e.MarginBounds;
			
			// Fit to drawarea but keep aspect
			if (((double)oImage.Width / oImage.Height) > ((double)oRect.Width / oRect.Height))
			{
				// Calculate height
				oRect.Height = (int)((double)oImage.Height / oImage.Width * oRect.Width);
			}
			else
			{
				// Calculate width
				oRect.Width = (int)((double)oImage.Width / oImage.Height * oRect.Height);
			}

			// HasMorePages is never set, so it stays false and each print job has one page.
			e.Graphics.DrawImage(oImage, oRect); 
			oImage.Dispose();
			stream.Dispose();
		}

		private void MapDemo()
		{
			DataSet oSet = new DataSet();
			oSet.Tables.Add(GetDaneDemo());
			// The chart is bound to the DataSet, and its series pick columns by name, so these
			// names must match the columns created in GetDaneDemo.
			oChart.DataSource = oSet;

			// set chart-level properties
			oChart.Titles.Add("Wykres DEMO");
			oChart.Palette = ChartColorPalette.Excel;
			
			// autofit legend
			oChart.Legends[0].MaximumAutoSize = 25; // don't take up more than 25% of chart
			oChart.Legends[0].IsTextAutoFit = true; // auto-size text
			oChart.Legends[0].AutoFitMinFontSize = 5; // minimum size for text

			// set chart area properties
			oChart.ChartAreas[0].Area3DStyle.Enable3D = true;

			// label the y axis :
			oChart.ChartAreas[0].AxisY.Title = "Wartości";

			// do not label every point on the x-axis :
			oChart.ChartAreas[0].AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
			// instead, label at a -90˚ angle
			oChart.ChartAreas[0].AxisX.LabelStyle.Angle = -90;

			// auto-size the labels so we completely show them :
			oChart.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
			oChart.ChartAreas[0].AxisX.IsLabelAutoFit = true;
			oChart.ChartAreas[0].AxisY.IsLabelAutoFit = true;

			// chart specfic properties set per series
			oChart.Series[0].XValueMember = "Label";
			oChart.Series[0].YValueMembers = "Wart1";
			oChart.Series[0].Name = "Sprzedaż";
			oChart.Series[0].ChartType = SeriesChartType.Column;
			oChart.Series[0].ToolTip = "#VALX\n#VALY";

			// add a series :
			Series oSerie = new Series();
			oSerie.XValueMember = "Label";
			oSerie.YValueMembers = "Wart2";
			oSerie.Name = "Zakup";
			oSerie.ChartType = SeriesChartType.Column;
			
			oChart.Series.Add(oSerie);
		}

		private DataTable GetDaneDemo()
		{
			// Builds a fixed table of five periods, each with one string label and two decimal
			// values.
			DataTable oTable = new DataTable();
			oTable.Columns.Add(new DataColumn("Label", typeof(String)));
			oTable.Columns.Add(new DataColumn("Wart1", typeof(Decimal)));
			oTable.Columns.Add(new DataColumn("Wart2", typeof(Decimal)));

			AddDemoRow(oTable, "Period 1", 15860, 12653);
			AddDemoRow(oTable, "Period 2", 16525, 9652);
			AddDemoRow(oTable, "Period 3", 22658, 17652);
			AddDemoRow(oTable, "Period 4", 17853, 13456);
			AddDemoRow(oTable, "Period 5", 18962, 15632);

			return oTable;
		}

		private void AddDemoRow(DataTable oTable, String cLabel, Decimal nWart1, Decimal nWart2)
		{
			// NewRow gives a row with this table's columns; the row becomes part of the table only
			// when Rows.Add is called.
			DataRow oRow = oTable.NewRow();
			oRow["Label"] = cLabel;
			oRow["Wart1"] = nWart1;
			oRow["Wart2"] = nWart2;

			oTable.Rows.Add(oRow);
		}
	}
}
