// Stand-in for combit List & Label 19: the print job of the Core API and its plain output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace combit.ListLabel19
{
	public class LlCore
	{
		public const int LL_WRN_REPEAT_DATA = -998;
		private const int nWierszyNaStronie = 30;

		private class Strona
		{
			public List<KeyValuePair<string, string>> aZmienne = new List<KeyValuePair<string, string>>();
			public List<string[]> aWiersze = new List<string[]>();
		}

		private readonly ListLabel oLl;
		private readonly Dictionary<int, string> aOpcje = new Dictionary<int, string>();
		private readonly Dictionary<string, string> aZmienne = new Dictionary<string, string>();
		private readonly Dictionary<string, string> aPola = new Dictionary<string, string>();
		private readonly List<string> aKolumny = new List<string>();
		private readonly HashSet<string> aWylaczone = new HashSet<string>();
		private readonly Dictionary<string, string> aEksport = new Dictionary<string, string>();
		private List<Strona> aStrony = new List<Strona>();
		private LlPrintMode eTryb;
		private string cProjekt = "", cDrukarka = "";

		internal LlCore(ListLabel ll, int handle) { oLl = ll; Handle = handle; }

		public int Handle { get; private set; }

		/// <summary>The box text and percentage last set while printing.</summary>
		public string BoxText { get; private set; }

		public void LlSetOption(LlOption option, int value) { aOpcje[(int)option] = value.ToString(); }
		public void LlPrintSetOptionString(int index, string value) { aOpcje[index] = value; }
		public void LlSetPrinterDefaultsDir(string path) { }
		public void LlPreviewSetTempPath(string path) { }
		public void LlDefineVariableStart() { aZmienne.Clear(); }
		public void LlDefineFieldStart() { aPola.Clear(); aKolumny.Clear(); }
		public void LlDefineChartFieldStart() { aPola.Clear(); aKolumny.Clear(); }
		public bool LlPrintIsVariableUsed(string name) { return !aWylaczone.Contains(name); }
		public bool LlPrintIsFieldUsed(string name) { return !aWylaczone.Contains(name); }
		public void LlDefineSortOrder(string var, string name) { }
		public void LlPrintDeclareChartRow(LlDeclareChartRow row) { }
		public void LlPrintEnableObject(string name, bool enable) { if (enable) aWylaczone.Remove(name); else aWylaczone.Add(name); }
		public void LlSetPrinterInPrinterFile(LlProject project, string projectFile, string printer) { cDrukarka = printer; }
		public void LlPrintSetBoxText(string text, int percent) { BoxText = text + " " + percent + "%"; }
		public void LlPrintResetProjectState() { aStrony = new List<Strona>(); }
		public void LlPreviewDeleteFiles(string projectFile, string path) { }

		public void LlXSetParameter(LlExtensionType type, string group, string key, string value) { aEksport[key] = value; }

		public void LlDefineVariableExt(string name, string value, LlFieldType type) { aZmienne[name] = value; }

		public void LlDefineFieldExt(string name, string value, LlFieldType type)
		{
			if (!aKolumny.Contains(name)) aKolumny.Add(name);
			aPola[name] = value;
		}

		public int LlPrintWithBoxStart(LlProject project, string projectFile, LlPrintMode mode, LlBoxType box, IntPtr parent, string text)
		{
			cProjekt = projectFile;
			eTryb = mode;
			aStrony = new List<Strona>();
			aEksport.Clear();
			return 0;
		}

		/// <summary>Starts a page with the variables as they are now.</summary>
		public int LlPrint()
		{
			Strona oStrona = new Strona();
			oStrona.aZmienne.AddRange(aZmienne.Where(v => !aWylaczone.Contains(v.Key)));
			aStrony.Add(oStrona);
			oLl.NowaStrona(aStrony.Count);
			return 0;
		}

		/// <summary>Adds the fields as a row; a full page answers LL_WRN_REPEAT_DATA, and the caller starts a new page.</summary>
		public int LlPrintFields()
		{
			if (aStrony.Count == 0) LlPrint();
			Strona oStrona = aStrony[aStrony.Count - 1];
			if (oStrona.aWiersze.Count >= nWierszyNaStronie)
				return LL_WRN_REPEAT_DATA;
			oStrona.aWiersze.Add(aKolumny.Where(k => !aWylaczone.Contains(k)).Select(k => aPola[k]).ToArray());
			return 0;
		}

		public int LlPrintFieldsEnd()
		{
			return 0;
		}

		/// <summary>Ends the job: an export writes the PDF, a print goes to the printer; a preview waits for LlPreviewDisplay.</summary>
		public int LlPrintEnd()
		{
			if (aStrony.Count == 0) LlPrint();
			if (eTryb == LlPrintMode.Export)
				ZapiszPdf(Plik());
			else if (eTryb == LlPrintMode.Normal)
				using (PrintDocument oDok = Dokument())
				{
					if (cDrukarka != "") oDok.PrinterSettings.PrinterName = cDrukarka;
					oDok.PrintController = new StandardPrintController();
					oDok.Print();
				}
			return 0;
		}

		public void LlPreviewDisplay(string projectFile, string path, IntPtr parent)
		{
			using (PrintDocument oDok = Dokument())
			using (PrintPreviewDialog oPodglad = new PrintPreviewDialog())
			{
				oPodglad.Text = "Podgląd wydruku - " + Path.GetFileName(projectFile);
				oPodglad.Document = oDok;
				oPodglad.ShowDialog();
			}
		}

		/// <summary>The designer: the project's variables, fields and functions; a function can be evaluated.</summary>
		public int LlDefineLayout(IntPtr parent, string title, LlProject project, string projectFile)
		{
			using (Form oOkno = new Form())
			{
				oOkno.Text = title + " - " + projectFile;
				oOkno.Size = new Size(520, 420);
				ListBox oLista = new ListBox { Dock = DockStyle.Fill };
				oLista.Items.AddRange(aZmienne.Select(v => "Zmienna: " + v.Key).Concat(aKolumny.Select(k => "Pole: " + k))
					.Concat(oLl.DesignerFunctions.Select(f => "Funkcja: " + f.GroupName + "." + f.FunctionName + " - " + f.Description)).ToArray());
				TextBox oWzor = new TextBox { Dock = DockStyle.Bottom, Name = "oWzor" };
				Label oWynik = new Label { Dock = DockStyle.Bottom, Name = "oWynik", Height = 20 };
				oWzor.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) oWynik.Text = Oblicz(oWzor.Text); };
				oOkno.Controls.Add(oLista);
				oOkno.Controls.Add(oWzor);
				oOkno.Controls.Add(oWynik);
				oOkno.ShowDialog();
			}
			return 0;
		}

		/// <summary>Evaluates "Function(argument)" with the designer functions.</summary>
		internal string Oblicz(string cWzor)
		{
			int nNaw = cWzor.IndexOf('(');
			string cNazwa = (nNaw < 0 ? cWzor : cWzor.Substring(0, nNaw)).Trim();
			string cArg = nNaw < 0 ? "" : cWzor.Substring(nNaw + 1).TrimEnd(' ', ')').Trim('"');
			DesignerFunction oFun = oLl.DesignerFunctions.FirstOrDefault(f => f.FunctionName == cNazwa);
			if (oFun == null) return "Nieznana funkcja: " + cNazwa;
			object oParam = cArg;
			if (oFun.Parameter1.Type == LlParamType.Double && cArg != "")
				oParam = Convert.ToDouble(cArg, System.Globalization.CultureInfo.InvariantCulture);
			return Convert.ToString(oFun.Evaluate(oParam));
		}

		private string Plik()
		{
			string cSciezka, cPlik;
			aEksport.TryGetValue("Export.Path", out cSciezka);
			aEksport.TryGetValue("Export.File", out cPlik);
			return String.IsNullOrEmpty(cPlik) ? Path.ChangeExtension(cProjekt, ".pdf") : (cSciezka ?? "") + cPlik;
		}

		private PrintDocument Dokument()
		{
			PrintDocument oDok = new PrintDocument { DocumentName = Path.GetFileName(cProjekt) };
			int nStrona = 0;
			oDok.BeginPrint += (s, e) => nStrona = 0;
			oDok.PrintPage += (s, e) =>
			{
				Strona oStrona = aStrony[nStrona];
				using (Font f = new Font(FontFamily.GenericSansSerif, 9f))
				{
					float y = e.MarginBounds.Top;
					foreach (KeyValuePair<string, string> v in oStrona.aZmienne)
					{
						if (File.Exists(v.Value) && v.Value.EndsWith(".png"))
							using (Image oObraz = Image.FromFile(v.Value))
							{
								e.Graphics.DrawImage(oObraz, e.MarginBounds.Left, y);
								y += oObraz.Height;
							}
						else
						{
							e.Graphics.DrawString(v.Key + ": " + v.Value, f, Brushes.Black, e.MarginBounds.Left, y);
							y += f.Height;
						}
					}
					y += f.Height;
					List<string> aKol = aKolumny.Where(k => !aWylaczone.Contains(k)).ToList();
					float nSzer = aKol.Count == 0 ? 0 : e.MarginBounds.Width / (float)aKol.Count;
					for (int i = 0; i < aKol.Count; i++)
						e.Graphics.DrawString(aKol[i], f, Brushes.Black, e.MarginBounds.Left + i * nSzer, y);
					foreach (string[] aWiersz in oStrona.aWiersze)
					{
						y += f.Height;
						for (int i = 0; i < aWiersz.Length; i++)
							e.Graphics.DrawString(aWiersz[i], f, Brushes.Black, e.MarginBounds.Left + i * nSzer, y);
					}
				}
				e.HasMorePages = ++nStrona < aStrony.Count;
			};
			return oDok;
		}

		private void ZapiszPdf(string cPlik)
		{
			string cCzcionka = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
			iTextSharp.text.pdf.BaseFont oBase = File.Exists(cCzcionka)
				? iTextSharp.text.pdf.BaseFont.CreateFont(cCzcionka, iTextSharp.text.pdf.BaseFont.IDENTITY_H, iTextSharp.text.pdf.BaseFont.EMBEDDED)
				: iTextSharp.text.pdf.BaseFont.CreateFont();
			iTextSharp.text.Font oFont = new iTextSharp.text.Font(oBase, 9);
			using (FileStream oPlik = new FileStream(cPlik, FileMode.Create))
			{
				iTextSharp.text.Document oDok = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
				iTextSharp.text.pdf.PdfWriter.GetInstance(oDok, oPlik);
				oDok.Open();
				foreach (Strona oStrona in aStrony)
				{
					oDok.NewPage();
					foreach (KeyValuePair<string, string> v in oStrona.aZmienne)
					{
						if (File.Exists(v.Value) && v.Value.EndsWith(".png"))
							oDok.Add(iTextSharp.text.Image.GetInstance(File.ReadAllBytes(v.Value)));
						else
							oDok.Add(new iTextSharp.text.Paragraph(v.Key + ": " + v.Value, oFont));
					}
					List<string> aKol = aKolumny.Where(k => !aWylaczone.Contains(k)).ToList();
					if (aKol.Count > 0)
					{
						iTextSharp.text.pdf.PdfPTable oTab = new iTextSharp.text.pdf.PdfPTable(aKol.Count);
						foreach (string k in aKol) oTab.AddCell(new iTextSharp.text.Phrase(k, oFont));
						foreach (string[] aWiersz in oStrona.aWiersze)
							foreach (string c in aWiersz) oTab.AddCell(new iTextSharp.text.Phrase(c ?? "", oFont));
						oDok.Add(oTab);
					}
				}
				oDok.Close();
			}
		}
	}
}
