// Stand-in for System.Windows.Forms.DataVisualization.Charting: the drawing of the chart.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public partial class Chart
	{
		private static readonly Color[] aExcel = { Color.FromArgb(153, 153, 255), Color.FromArgb(153, 51, 102),
			Color.FromArgb(255, 255, 204), Color.FromArgb(204, 255, 255), Color.FromArgb(102, 0, 102),
			Color.FromArgb(255, 128, 128), Color.FromArgb(0, 102, 204), Color.FromArgb(204, 204, 255) };
		private static readonly Color[] aPastel = { Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65),
			Color.FromArgb(224, 64, 10), Color.FromArgb(5, 100, 146), Color.FromArgb(191, 191, 191),
			Color.FromArgb(26, 59, 105), Color.FromArgb(255, 227, 130), Color.FromArgb(18, 156, 221) };

		private Rectangle rPlot;
		private double nMin, nMax;
		private int nKat;
		private bool lPoziomo;

		/// <summary>
		/// Only the Excel value picks its own table; every other ChartColorPalette value, None
		/// included, falls back to the second table, unlike the library, which gives most palette
		/// values their own set of colors.
		/// </summary>
		internal Color Kolor(int i)
		{
			Color[] aKolory = ePalette == ChartColorPalette.Excel ? aExcel : aPastel;
			return aKolory[i % aKolory.Length];
		}

		private void Rysuj(Graphics g, Rectangle r)
		{
			g.Clear(BackColor.A == 255 ? BackColor : Color.White);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// Titles are always stacked centered at the top in a fixed 12-point bold face, and
			// each Title's own font, color, alignment and docking are ignored, whereas the library
			// honors those properties.
			using (Font fTytul = new Font(Font.FontFamily, 12f, FontStyle.Bold))
			{
				int nTop = r.Top + 4;
				foreach (Title oTitle in Titles)
				{
					SizeF sz = g.MeasureString(oTitle.Text, fTytul);
					g.DrawString(oTitle.Text, fTytul, Brushes.Black, r.Left + (r.Width - sz.Width) / 2, nTop);
					nTop += (int)sz.Height + 2;
				}
				r = Rectangle.FromLTRB(r.Left + 4, nTop, r.Right - 4, r.Bottom - 4);
			}

			List<Series> aSerie = Series.ToList();
			List<Series> aLegenda = aSerie.Where(s => s.IsVisibleInLegend).ToList();
			// At most one legend is drawn, always at the right edge and centered vertically,
			// whatever Legends holds; the library draws each Legend in the collection where its
			// own docking and settings place it.
			if (Legends.Count > 0 && aLegenda.Count > 0)
			{
				int nSzer = (int)aLegenda.Max(s => g.MeasureString(s.Name ?? "", Font).Width) + 24;
				int nWys = aLegenda.Count * (Font.Height + 4) + 6;
				Rectangle rLeg = new Rectangle(r.Right - nSzer, r.Top + (r.Height - nWys) / 2, nSzer, nWys);
				g.DrawRectangle(Pens.Gray, rLeg);
				for (int i = 0; i < aLegenda.Count; i++)
				{
					int y = rLeg.Top + 5 + i * (Font.Height + 4);
					using (Brush b = new SolidBrush(Kolor(aSerie.IndexOf(aLegenda[i]))))
						g.FillRectangle(b, rLeg.Left + 4, y + 2, 12, Font.Height - 4);
					g.DrawString(aLegenda[i].Name, Font, Brushes.Black, rLeg.Left + 20, y);
				}
				r.Width -= nSzer + 6;
			}
			if (aSerie.Count == 0 || r.Width < 20 || r.Height < 20)
				return;

			// Every series is drawn into the first chart area, and the first series' type picks
			// pie-like, radar-like or axis drawing for all of them, while the library draws each
			// chart area with the series assigned to it and lets series types differ per area.
			ChartArea oArea = ChartAreas.Count > 0 ? ChartAreas[0] : new ChartArea();
			SeriesChartType eTyp = aSerie[0].ChartType;
			if (eTyp == SeriesChartType.Pie || eTyp == SeriesChartType.Doughnut || eTyp == SeriesChartType.Funnel || eTyp == SeriesChartType.Pyramid)
				RysujKolo(g, r, aSerie[0]);
			else if (eTyp == SeriesChartType.Radar || eTyp == SeriesChartType.Polar)
				RysujRadar(g, r, aSerie);
			else
				RysujOsie(g, r, oArea, aSerie);
		}

		private void RysujKolo(Graphics g, Rectangle r, Series oSerie)
		{
			List<DataPoint> aPkt = oSerie.Dane();
			double nSuma = aPkt.Sum(p => Math.Abs(p.YValues[0]));
			if (nSuma == 0) return;
			int nBok = Math.Min(r.Width, r.Height) - 10;
			Rectangle rKolo = new Rectangle(r.Left + (r.Width - nBok) / 2, r.Top + (r.Height - nBok) / 2, nBok, nBok);
			float nKat0 = -90f, nGora = rKolo.Top;
			for (int i = 0; i < aPkt.Count; i++)
			{
				float nCzesc = (float)(Math.Abs(aPkt[i].YValues[0]) / nSuma);
				using (Brush b = new SolidBrush(Kolor(i)))
				{
					if (oSerie.ChartType == SeriesChartType.Funnel || oSerie.ChartType == SeriesChartType.Pyramid)
					{
						// Warstwy od szerokiej do wąskiej (lejek od góry, piramida od dołu).
						bool lLejek = oSerie.ChartType == SeriesChartType.Funnel;
						float nWys = nCzesc * nBok, nDol = nGora + nWys;
						Func<float, float> fSzer = y => lLejek ? nBok * (1 - (y - rKolo.Top) / nBok) : nBok * (y - rKolo.Top) / nBok;
						float cx = rKolo.Left + nBok / 2f;
						PointF[] aWarstwa = { new PointF(cx - fSzer(nGora) / 2, nGora), new PointF(cx + fSzer(nGora) / 2, nGora),
							new PointF(cx + fSzer(nDol) / 2, nDol), new PointF(cx - fSzer(nDol) / 2, nDol) };
						g.FillPolygon(b, aWarstwa);
						g.DrawPolygon(Pens.White, aWarstwa);
						g.DrawString(aPkt[i].AxisLabel, Font, Brushes.Black, cx + nBok / 2f + 2, nGora + nWys / 2 - Font.Height / 2);
						nGora = nDol;
					}
					else
					{
						g.FillPie(b, rKolo, nKat0, nCzesc * 360f);
						g.DrawPie(Pens.White, rKolo, nKat0, nCzesc * 360f);
						double nSrodek = (nKat0 + nCzesc * 180f) * Math.PI / 180;
						g.DrawString(aPkt[i].AxisLabel, Font, Brushes.Black, (float)(rKolo.Left + nBok / 2 + Math.Cos(nSrodek) * nBok / 3),
							(float)(rKolo.Top + nBok / 2 + Math.Sin(nSrodek) * nBok / 3));
						nKat0 += nCzesc * 360f;
					}
				}
			}
			if (oSerie.ChartType == SeriesChartType.Doughnut)
			{
				Rectangle rSrodek = rKolo;
				rSrodek.Inflate(-nBok / 4, -nBok / 4);
				using (Brush b = new SolidBrush(Color.White))
					g.FillEllipse(b, rSrodek);
			}
		}

		private void RysujRadar(Graphics g, Rectangle r, List<Series> aSerie)
		{
			int nBok = Math.Min(r.Width, r.Height) - 20, n = aSerie.Max(s => s.Dane().Count);
			if (n == 0) return;
			double nMaks = Math.Max(aSerie.SelectMany(s => s.Dane()).Max(p => p.YValues[0]), 1e-9);
			PointF c = new PointF(r.Left + r.Width / 2f, r.Top + r.Height / 2f);
			Func<int, double, PointF> fPkt = (i, v) => new PointF((float)(c.X + Math.Sin(2 * Math.PI * i / n) * v / nMaks * nBok / 2),
				(float)(c.Y - Math.Cos(2 * Math.PI * i / n) * v / nMaks * nBok / 2));
			for (int i = 0; i < n; i++)
				g.DrawLine(Pens.LightGray, c, fPkt(i, nMaks));
			g.DrawEllipse(Pens.LightGray, c.X - nBok / 2f, c.Y - nBok / 2f, nBok, nBok);
			for (int k = 0; k < aSerie.Count; k++)
			{
				PointF[] aPkt = aSerie[k].Dane().Select((p, i) => fPkt(i, p.YValues[0])).ToArray();
				if (aPkt.Length < 2) continue;
				using (Pen p = new Pen(Kolor(k), 2f))
					g.DrawPolygon(p, aPkt);
				if (aSerie[k].ChartType == SeriesChartType.Radar)
					using (Brush b = new SolidBrush(Color.FromArgb(96, Kolor(k))))
						g.FillPolygon(b, aPkt);
			}
		}

		private static bool Stos(SeriesChartType t)
		{
			return t == SeriesChartType.StackedBar || t == SeriesChartType.StackedBar100 || t == SeriesChartType.StackedColumn ||
				t == SeriesChartType.StackedColumn100 || t == SeriesChartType.StackedArea || t == SeriesChartType.StackedArea100;
		}

		private static bool Stos100(SeriesChartType t)
		{
			return t == SeriesChartType.StackedBar100 || t == SeriesChartType.StackedColumn100 || t == SeriesChartType.StackedArea100;
		}

		// Punkt wykresu: x w kategoriach (0..n), y w wartościach; dla słupków poziomych osie zamienione.
		private PointF Mapuj(double x, double y)
		{
			double fx = x / nKat, fy = (y - nMin) / (nMax - nMin);
			if (lPoziomo)
				return new PointF((float)(rPlot.Left + fy * rPlot.Width), (float)(rPlot.Bottom - fx * rPlot.Height));
			return new PointF((float)(rPlot.Left + fx * rPlot.Width), (float)(rPlot.Bottom - fy * rPlot.Height));
		}

		private RectangleF Prostokat(double x0, double x1, double y0, double y1)
		{
			PointF a = Mapuj(x0, y0), b = Mapuj(x1, y1);
			return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
		}

		private void RysujOsie(Graphics g, Rectangle r, ChartArea oArea, List<Series> aSerie)
		{
			List<List<DataPoint>> aDane = aSerie.Select(s => s.Dane()).ToList();
			nKat = Math.Max(1, aDane.Max(d => d.Count));
			lPoziomo = aSerie[0].ChartType == SeriesChartType.Bar || aSerie[0].ChartType == SeriesChartType.StackedBar ||
				aSerie[0].ChartType == SeriesChartType.StackedBar100 || aSerie[0].ChartType == SeriesChartType.RangeBar;

			// Wartości narastające dla wykresów skumulowanych (procentowych).
			double[] aSumaDod = new double[nKat], aSumaUj = new double[nKat], aWszystko = new double[nKat];
			for (int k = 0; k < aSerie.Count; k++)
				for (int i = 0; i < aDane[k].Count; i++)
					aWszystko[i] += Math.Abs(aDane[k][i].YValues[0]);
			List<double> aY = new List<double> { 0 };
			for (int k = 0; k < aSerie.Count; k++)
				for (int i = 0; i < aDane[k].Count; i++)
				{
					if (Stos100(aSerie[k].ChartType)) aY.Add(100);
					else if (Stos(aSerie[k].ChartType))
						aY.Add(aDane[k][i].YValues[0] >= 0 ? aSumaDod[i] += aDane[k][i].YValues[0] : aSumaUj[i] += aDane[k][i].YValues[0]);
					else aY.AddRange(aDane[k][i].YValues);
				}
			// The value range comes only from the data and the 1-2-5 step rounding below; Minimum,
			// Maximum and Interval set on the axes are never read here, while the library uses
			// them when they are set.
			nMin = aY.Min();
			nMax = aY.Max();
			if (nMax <= nMin) nMax = nMin + 1;
			double nKrok = Krok((nMax - nMin) / 5);
			nMin = Math.Floor(nMin / nKrok) * nKrok;
			nMax = Math.Ceiling(nMax / nKrok) * nKrok;

			// Miejsce na opisy osi.
			Axis oOsKat = oArea.AxisX, oOsWart = oArea.AxisY;
			List<string> aEtykiety = Enumerable.Range(0, nKat).Select(i => aDane.Where(d => i < d.Count).Select(d => d[i].AxisLabel).FirstOrDefault() ?? "").ToList();
			float nEtykieta = aEtykiety.Max(e => g.MeasureString(e, Font).Width);
			float nWart = Enumerable.Range(0, (int)Math.Round((nMax - nMin) / nKrok) + 1).Max(i => g.MeasureString(Opis(nMin + i * nKrok), Font).Width);
			// Any nonzero LabelStyle.Angle turns the category labels by -90 degrees, whereas the
			// library rotates them by the angle given.
			bool lPionowe = oOsKat.LabelStyle.Angle != 0 && !lPoziomo;
			int nLewy = (int)(lPoziomo ? nEtykieta : nWart) + 6 + (String.IsNullOrEmpty(lPoziomo ? oOsKat.Title : oOsWart.Title) ? 0 : Font.Height + 2);
			int nDolny = (lPionowe ? (int)nEtykieta : Font.Height) + 6 + (String.IsNullOrEmpty(lPoziomo ? oOsWart.Title : oOsKat.Title) ? 0 : Font.Height + 2);
			// Enable3D only shrinks the plot by 10 pixels and gives bars a darker side and top
			// face; Rotation, Inclination and the other Area3DStyle settings are ignored, unlike
			// the library, which draws a full 3D view from them.
			int nGlebia = oArea.Area3DStyle.Enable3D ? 10 : 0;
			rPlot = Rectangle.FromLTRB(r.Left + nLewy, r.Top + 6 + nGlebia, r.Right - 10 - nGlebia, r.Bottom - nDolny);
			if (rPlot.Width < 10 || rPlot.Height < 10) return;

			// Siatka, opisy wartości i kategorii.
			for (double v = nMin; v <= nMax + nKrok / 2; v += nKrok)
			{
				PointF a = Mapuj(0, v), b = Mapuj(nKat, v);
				g.DrawLine(Pens.LightGray, a, b);
				string cOpis = Opis(v);
				SizeF sz = g.MeasureString(cOpis, Font);
				g.DrawString(cOpis, Font, Brushes.Black, lPoziomo ? a.X - sz.Width / 2 : a.X - sz.Width - 2, lPoziomo ? a.Y + 2 : a.Y - sz.Height / 2);
			}
			for (int i = 0; i < nKat; i++)
			{
				PointF a = Mapuj(i + 0.5, nMin);
				SizeF sz = g.MeasureString(aEtykiety[i], Font);
				if (lPoziomo)
					g.DrawString(aEtykiety[i], Font, Brushes.Black, a.X - sz.Width - 2, a.Y - sz.Height / 2);
				else if (lPionowe)
				{
					GraphicsState st = g.Save();
					g.TranslateTransform(a.X - sz.Height / 2, a.Y + 2 + sz.Width);
					g.RotateTransform(-90);
					g.DrawString(aEtykiety[i], Font, Brushes.Black, 0, 0);
					g.Restore(st);
				}
				else
					g.DrawString(aEtykiety[i], Font, Brushes.Black, a.X - sz.Width / 2, a.Y + 2);
			}
			g.DrawLine(Pens.Black, Mapuj(0, nMin), Mapuj(nKat, nMin));
			g.DrawLine(Pens.Black, Mapuj(0, nMin), Mapuj(0, nMax));
			string cOsPion = lPoziomo ? oOsKat.Title : oOsWart.Title, cOsPoz = lPoziomo ? oOsWart.Title : oOsKat.Title;
			if (!String.IsNullOrEmpty(cOsPoz))
			{
				SizeF sz = g.MeasureString(cOsPoz, Font);
				g.DrawString(cOsPoz, Font, Brushes.Black, rPlot.Left + (rPlot.Width - sz.Width) / 2, r.Bottom - sz.Height);
			}
			if (!String.IsNullOrEmpty(cOsPion))
			{
				SizeF sz = g.MeasureString(cOsPion, Font);
				GraphicsState st = g.Save();
				g.TranslateTransform(r.Left, rPlot.Top + (rPlot.Height + sz.Width) / 2);
				g.RotateTransform(-90);
				g.DrawString(cOsPion, Font, Brushes.Black, 0, 0);
				g.Restore(st);
			}

			aSumaDod = new double[nKat];
			aSumaUj = new double[nKat];
			List<Series> aSlupki = aSerie.Where(s => !Stos(s.ChartType)).ToList();
			for (int k = 0; k < aSerie.Count; k++)
				RysujSerie(g, aSerie[k], aDane[k], Kolor(k), aSlupki.IndexOf(aSerie[k]), aSlupki.Count, aSumaDod, aSumaUj, aWszystko, nGlebia);
		}

		private void RysujSerie(Graphics g, Series oSerie, List<DataPoint> aPkt, Color kolor, int nNr, int nIle,
			double[] aSumaDod, double[] aSumaUj, double[] aWszystko, int nGlebia)
		{
			SeriesChartType t = oSerie.ChartType;
			double nSzer = 0.8 / Math.Max(nIle, 1), nBaza = Math.Max(nMin, Math.Min(0, nMax));
			using (Brush b = new SolidBrush(kolor))
			using (Pen p = new Pen(kolor, 2f))
			{
				// Dolna i górna wartość punktu (skumulowane lub pierwsza i druga wartość zakresu).
				Func<int, double[]> fZakres = i =>
				{
					double y = aPkt[i].YValues[0];
					if (Stos(t))
					{
						if (Stos100(t)) y = aWszystko[i] == 0 ? 0 : Math.Abs(y) * 100 / aWszystko[i];
						double[] aSuma = y >= 0 ? aSumaDod : aSumaUj;
						double y0 = aSuma[i];
						aSuma[i] += y;
						return new[] { y0, aSuma[i] };
					}
					return aPkt[i].YValues.Length > 1 && (t == SeriesChartType.Range || t == SeriesChartType.SplineRange ||
						t == SeriesChartType.RangeBar || t == SeriesChartType.RangeColumn) ? new[] { aPkt[i].YValues[0], aPkt[i].YValues[1] } : new[] { nBaza, y };
				};
				List<double[]> aZakres = Enumerable.Range(0, aPkt.Count).Select(fZakres).ToList();
				PointF[] aGora = aZakres.Select((z, i) => Mapuj(i + 0.5, z[1])).ToArray();
				PointF[] aDol = aZakres.Select((z, i) => Mapuj(i + 0.5, z[0])).Reverse().ToArray();

				switch (t)
				{
					case SeriesChartType.Column:
					case SeriesChartType.Bar:
					case SeriesChartType.StackedColumn:
					case SeriesChartType.StackedColumn100:
					case SeriesChartType.StackedBar:
					case SeriesChartType.StackedBar100:
					case SeriesChartType.RangeColumn:
					case SeriesChartType.RangeBar:
						for (int i = 0; i < aPkt.Count; i++)
						{
							double x0 = Stos(t) ? i + 0.1 : i + 0.1 + nNr * nSzer;
							RectangleF rs = Prostokat(x0, x0 + (Stos(t) ? 0.8 : nSzer), aZakres[i][0], aZakres[i][1]);
							if (nGlebia > 0)
								using (Brush bc = new SolidBrush(ControlPaint.Dark(kolor)))
								{
									g.FillPolygon(bc, new[] { new PointF(rs.Right, rs.Top), new PointF(rs.Right + nGlebia, rs.Top - nGlebia),
										new PointF(rs.Right + nGlebia, rs.Bottom - nGlebia), new PointF(rs.Right, rs.Bottom) });
									g.FillPolygon(bc, new[] { new PointF(rs.Left, rs.Top), new PointF(rs.Left + nGlebia, rs.Top - nGlebia),
										new PointF(rs.Right + nGlebia, rs.Top - nGlebia), new PointF(rs.Right, rs.Top) });
								}
							g.FillRectangle(b, rs);
						}
						break;
					case SeriesChartType.Line:
					case SeriesChartType.FastLine:
						if (aGora.Length > 1) g.DrawLines(p, aGora);
						break;
					case SeriesChartType.Spline:
						if (aGora.Length > 1) g.DrawCurve(p, aGora);
						break;
					case SeriesChartType.StepLine:
					case SeriesChartType.Kagi:
						if (aGora.Length > 1)
							g.DrawLines(p, aGora.SelectMany((pt, i) => i == 0 ? new[] { pt } : new[] { new PointF(pt.X, aGora[i - 1].Y), pt }).ToArray());
						break;
					case SeriesChartType.Area:
					case SeriesChartType.StackedArea:
					case SeriesChartType.StackedArea100:
					case SeriesChartType.Range:
						if (aGora.Length > 1) g.FillPolygon(b, aGora.Concat(aDol).ToArray());
						break;
					case SeriesChartType.SplineArea:
					case SeriesChartType.SplineRange:
						if (aGora.Length > 1)
							using (GraphicsPath gp = new GraphicsPath())
							{
								gp.AddCurve(aGora);
								gp.AddLine(aGora[aGora.Length - 1], aDol[0]);
								gp.AddCurve(aDol);
								g.FillPath(b, gp);
							}
						break;
					case SeriesChartType.Point:
					case SeriesChartType.FastPoint:
					case SeriesChartType.Bubble:
						double nMaxR = aPkt.Select(pt => pt.YValues.Length > 1 ? Math.Abs(pt.YValues[1]) : 1).DefaultIfEmpty(1).Max();
						for (int i = 0; i < aPkt.Count; i++)
						{
							float nR = t == SeriesChartType.Bubble && nMaxR > 0 ? (float)(4 + 16 * Math.Abs(aPkt[i].YValues[1]) / nMaxR) : 4f;
							g.FillEllipse(b, aGora[i].X - nR, aGora[i].Y - nR, 2 * nR, 2 * nR);
						}
						break;
					default:
						RysujGielde(g, t, aPkt, kolor, p, b);
						break;
				}
			}
		}

		// Wykresy wielowartościowe (Stock, Candlestick, ErrorBar, BoxPlot) i zmian ceny (Renko, ThreeLineBreak, PointAndFigure).
		private void RysujGielde(Graphics g, SeriesChartType t, List<DataPoint> aPkt, Color kolor, Pen p, Brush b)
		{
			for (int i = 0; i < aPkt.Count; i++)
			{
				double[] y = aPkt[i].YValues;
				double x = i + 0.5;
				switch (t)
				{
					case SeriesChartType.Stock:
					case SeriesChartType.Candlestick:
						g.DrawLine(p, Mapuj(x, y[0]), Mapuj(x, y[1]));
						if (t == SeriesChartType.Stock)
						{
							g.DrawLine(p, Mapuj(x - 0.2, y[2]), Mapuj(x, y[2]));
							g.DrawLine(p, Mapuj(x, y[3]), Mapuj(x + 0.2, y[3]));
						}
						else
							using (Brush bs = new SolidBrush(y[3] >= y[2] ? Color.White : kolor))
							{
								RectangleF rs = Prostokat(x - 0.2, x + 0.2, y[2], y[3]);
								g.FillRectangle(bs, rs);
								g.DrawRectangle(p, rs.X, rs.Y, rs.Width, rs.Height);
							}
						break;
					case SeriesChartType.ErrorBar:
						g.DrawLine(p, Mapuj(x, y[1]), Mapuj(x, y[2]));
						g.DrawLine(p, Mapuj(x - 0.1, y[1]), Mapuj(x + 0.1, y[1]));
						g.DrawLine(p, Mapuj(x - 0.1, y[2]), Mapuj(x + 0.1, y[2]));
						g.FillEllipse(b, Mapuj(x, y[0]).X - 4, Mapuj(x, y[0]).Y - 4, 8, 8);
						break;
					case SeriesChartType.BoxPlot:
						g.DrawLine(p, Mapuj(x, y[0]), Mapuj(x, y[1]));
						RectangleF rb = Prostokat(x - 0.25, x + 0.25, y[2], y[3]);
						g.FillRectangle(Brushes.White, rb);
						g.DrawRectangle(p, rb.X, rb.Y, rb.Width, rb.Height);
						g.DrawLine(p, Mapuj(x - 0.25, y[5]), Mapuj(x + 0.25, y[5]));
						break;
					case SeriesChartType.PointAndFigure:
						RectangleF rk = Prostokat(x - 0.3, x + 0.3, y[1], y[0]);
						bool lRosnie = i == 0 || y[0] >= aPkt[i - 1].YValues[0];
						for (float yy = rk.Top; yy + rk.Width <= rk.Bottom + 1; yy += rk.Width)
							if (lRosnie)
							{
								g.DrawLine(p, rk.Left, yy, rk.Right, yy + rk.Width);
								g.DrawLine(p, rk.Right, yy, rk.Left, yy + rk.Width);
							}
							else
								g.DrawEllipse(p, rk.Left, yy, rk.Width, rk.Width);
						break;
					default: // Renko, ThreeLineBreak: cegła od poprzedniej wartości do bieżącej
						double y0 = i == 0 ? y[0] : aPkt[i - 1].YValues[0];
						using (Brush bs = new SolidBrush(y[0] >= y0 ? kolor : ControlPaint.Dark(kolor)))
						{
							RectangleF rs = Prostokat(x - 0.4, x + 0.4, y0, y[0]);
							g.FillRectangle(bs, rs.X, rs.Y, rs.Width, Math.Max(rs.Height, 2));
						}
						break;
				}
			}
		}

		private static double Krok(double n)
		{
			double nPot = Math.Pow(10, Math.Floor(Math.Log10(n)));
			double f = n / nPot;
			return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * nPot;
		}

		private static string Opis(double v)
		{
			// Value labels always use the "#,0.##" format, ignoring the axis LabelStyle.Format
			// that the library applies.
			return Math.Round(v, 6).ToString("#,0.##");
		}
	}
}
