/*
 * Holds one parsed chart document and copies it onto a Chart control; Load must succeed before
 * SetChart, which sets the titles and fills the series.
 */
using System;
using System.Globalization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;

namespace AdChart
{
	/// <summary>
	/// Dane wykresu z pliku XML:
	/// &lt;wykres tytul=".." osX=".." osY=".."&gt;&lt;seria nazwa=".."&gt;&lt;punkt etykieta=".."&gt;15860&lt;/punkt&gt;..&lt;/seria&gt;..&lt;/wykres&gt;
	/// Punkt może mieć kilka wartości Y rozdzielonych średnikiem (np. "10;20" dla Range).
	/// </summary>
	public class XmlChart
	{
		private XmlDocument oDok = null;

		public XmlChart()
		{
		}

		public void Load(string cPath)
		{
			XmlDocument oNew = new XmlDocument();
			oNew.Load(cPath);
			if (oNew.DocumentElement.Name != "wykres")
				throw new XmlException("Brak elementu <wykres> w pliku " + cPath);
			// Assigned only after the root check passes, so a failed Load keeps the previously
			// loaded document.
			oDok = oNew;
		}

		public int IleSerii()
		{
			return oDok == null ? 0 : oDok.DocumentElement.SelectNodes("seria").Count;
		}

		public void SetChart(Chart oChart)
		{
			XmlElement oRoot = oDok.DocumentElement;

			if (oRoot.GetAttribute("tytul") != "")
				oChart.Titles.Add(oRoot.GetAttribute("tytul"));
			oChart.ChartAreas[0].AxisX.Title = oRoot.GetAttribute("osX");
			oChart.ChartAreas[0].AxisY.Title = oRoot.GetAttribute("osY");

			int nSeria = 0;
			foreach (XmlElement oXSeria in oRoot.SelectNodes("seria"))
			{
				// Existing series are reused by position and new ones appended: with one series on
				// the chart and three in the file, the first is reused and two are added.
				Series oSerie = nSeria < oChart.Series.Count ? oChart.Series[nSeria] : new Series();
				// An unnamed second series becomes "Seria 2".
				oSerie.Name = oXSeria.GetAttribute("nazwa") != "" ? oXSeria.GetAttribute("nazwa") : "Seria " + (nSeria + 1);
				oSerie.ChartType = SeriesChartType.Column;

				foreach (XmlElement oPunkt in oXSeria.SelectNodes("punkt"))
				{
					// Values are parsed with the invariant culture, so decimals use a dot: "1.5;2"
					// gives two Y values, 1.5 and 2.
					string[] aWart = oPunkt.InnerText.Split(';');
					object[] aY = new object[aWart.Length];
					for (int i = 0; i < aWart.Length; i++)
						aY[i] = Double.Parse(aWart[i].Trim(), CultureInfo.InvariantCulture);
					oSerie.Points.AddXY(oPunkt.GetAttribute("etykieta"), aY);
				}

				if (nSeria >= oChart.Series.Count)
					oChart.Series.Add(oSerie);
				nSeria++;
			}
		}
	}
}
