/*
 * Checks what the chart window Wykres loads at start. With an empty or missing path it builds a
 * demo chart; with an XML data file it shows the file's series and deletes the file once it is
 * read. Also checks XmlChart's series count and its refusal of broken or foreign XML.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using AdChart;
using Xunit;

namespace Security.Tests
{
	public class AdChartTests
	{
		/// <summary>
		/// Root attributes give the title and the axis captions. Each seria holds punkt elements
		/// whose text is the Y value and whose etykieta attribute is the axis label.
		/// </summary>
		public const string cDane = "<wykres tytul=\"Obroty 2026\" osX=\"Miesiące\" osY=\"zł\">" +
			"<seria nazwa=\"Przychód\"><punkt etykieta=\"Styczeń\">120.5</punkt><punkt etykieta=\"Luty\">80</punkt></seria>" +
			"<seria nazwa=\"Koszt\"><punkt etykieta=\"Styczeń\">60</punkt><punkt etykieta=\"Luty\">95</punkt></seria></wykres>";

		[Fact]
		public void StartBezPlikuPokazujeDemo()
		{
			foreach (string cPlik in new[] { "", "/brak/takiego/pliku.xml" })
				using (Wykres oOkno = new Wykres(cPlik))
				{
					Chart oChart = Pomoc.Pole<Chart>(oOkno, "oChart");
					Assert.Equal("Wykres DEMO", oChart.Titles[0].Text);
					Assert.Equal(new[] { "Sprzedaż", "Zakup" }, oChart.Series.Select(s => s.Name));
					Assert.True(oChart.ChartAreas[0].Area3DStyle.Enable3D);
					Assert.Equal("Wartości", oChart.ChartAreas[0].AxisY.Title);
					Assert.Equal(SeriesChartType.Column, oChart.Series[1].ChartType);
				}
		}

		[Fact]
		public void StartZPlikiemPokazujeDaneIUsuwaPlik()
		{
			string cPlik = Pomoc.Plik(cDane);
			using (Wykres oOkno = new Wykres(cPlik))
			{
				Chart oChart = Pomoc.Pole<Chart>(oOkno, "oChart");
				// The data file must already be gone once the window is built.
				Assert.False(File.Exists(cPlik));
				Assert.Equal("Obroty 2026", oChart.Titles[0].Text);
				Assert.Equal("Miesiące", oChart.ChartAreas[0].AxisX.Title);
				Assert.Equal(new[] { "Przychód", "Koszt" }, oChart.Series.Select(s => s.Name));
				Assert.Equal(new[] { "Styczeń", "Luty" }, oChart.Series[0].Points.Select(p => p.AxisLabel));
				Assert.Equal(95, oChart.Series[1].Points[1].YValues[0]);
			}
		}

		[Fact]
		public void XmlChartLiczySerieIOdrzucaZlyPlik()
		{
			XmlChart oXml = new XmlChart();
			Assert.Equal(0, oXml.IleSerii());
			oXml.Load(Pomoc.Plik(cDane));
			Assert.Equal(2, oXml.IleSerii());
			// A truncated document and a document with a different root both throw. The count from
			// the last good load stays 2, so a failed Load keeps the earlier data.
			Assert.ThrowsAny<XmlException>(() => oXml.Load(Pomoc.Plik("<wykres><seria>")));
			Assert.ThrowsAny<XmlException>(() => oXml.Load(Pomoc.Plik("<inny/>")));
			Assert.Equal(2, oXml.IleSerii());
		}
	}
}
