// Stand-in for combit List & Label 19: the print job of the Core API and its plain output.
// The project file is a text file; each line prints with {Name} replaced by a variable's or field's
// value and {Function(arg)} by a designer function's result (arg: a name or a literal). A line that
// names a field prints once per row. A missing project file prints every variable and field.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace combit.ListLabel19
{
	public class LlCore
	{
		public const int LL_WRN_REPEAT_DATA = -998;
		private const int nWierszyNaStronie = 30;
		private static readonly Regex rPole = new Regex(@"\{([^{}()]+)(?:\(([^{}()]*)\))?\}");

		private class Strona
		{
			public Dictionary<string, string> aZmienne;
			public List<Dictionary<string, string>> aWiersze = new List<Dictionary<string, string>>();
		}

		private readonly ListLabel oLl;
		private readonly Dictionary<string, string> aZmienne = new Dictionary<string, string>();
		private readonly Dictionary<string, string> aPola = new Dictionary<string, string>();
		private readonly HashSet<string> aObrazy = new HashSet<string>();
		private readonly HashSet<string> aWylaczone = new HashSet<string>();
		private readonly Dictionary<string, string> aEksport = new Dictionary<string, string>();
		private List<Strona> aStrony = new List<Strona>();
		private LlPrintMode eTryb;
		private string cProjekt = "", cDrukarka = "";

		internal LlCore(ListLabel ll, int handle) { oLl = ll; Handle = handle; }

		public int Handle { get; private set; }

		/// <summary>
		/// These four calls are ignored here, while in List &amp; Label they set job options, print
		/// options, the printer defaults folder and the preview temp path.
		/// </summary>
		public void LlSetOption(LlOption option, int value) { }
		public void LlPrintSetOptionString(int index, string value) { }
		public void LlSetPrinterDefaultsDir(string path) { }
		public void LlPreviewSetTempPath(string path) { }
		public void LlDefineVariableStart() { aZmienne.Clear(); }
		public void LlDefineFieldStart() { aPola.Clear(); }
		public void LlDefineChartFieldStart() { aPola.Clear(); }
		public void LlDefineSortOrder(string var, string name) { }
		public void LlPrintDeclareChartRow(LlDeclareChartRow row) { }
		public void LlPrintEnableObject(string name, bool enable) { if (enable) aWylaczone.Remove(name); else aWylaczone.Add(name); }
		public void LlSetPrinterInPrinterFile(LlProject project, string projectFile, string printer) { cDrukarka = printer; }
		public void LlPrintSetBoxText(string text, int percent) { }
		public void LlPrintResetProjectState() { aStrony = new List<Strona>(); }
		public void LlPreviewDeleteFiles(string projectFile, string path) { }
		public void LlXSetParameter(LlExtensionType type, string group, string key, string value) { aEksport[key] = value; }

		/// <summary>The names a line of the project file holds: {Name}, and {Function(arg)}'s function and arg.</summary>
		internal static IEnumerable<string> Nazwy(string cLinia)
		{
			return rPole.Matches(cLinia).Cast<Match>().SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value });
		}

		/// <summary>Whether the project file names the variable (every name is used without a project file).</summary>
		public bool LlPrintIsVariableUsed(string name)
		{
			// Here a missing project file makes every name count as used, and otherwise any {Name}
			// or function argument in a line matches; List & Label reports only what the project's
			// objects refer to.
			return !File.Exists(cProjekt) || Wzory().Any(l => Nazwy(l).Contains(name));
		}

		public bool LlPrintIsFieldUsed(string name)
		{
			return LlPrintIsVariableUsed(name);
		}

		public void LlDefineVariableExt(string name, string value, LlFieldType type)
		{
			aZmienne[name] = value;
			if (type == LlFieldType.Drawing) aObrazy.Add(name); else aObrazy.Remove(name);
		}

		public void LlDefineFieldExt(string name, string value, LlFieldType type)
		{
			aPola[name] = value;
		}

		/// <summary>
		/// No progress box is shown and 0 is always returned here, while List &amp; Label opens a
		/// box with an abort button and answers an error code when the job cannot start.
		/// </summary>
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
			aStrony.Add(new Strona { aZmienne = new Dictionary<string, string>(aZmienne) });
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
			oStrona.aWiersze.Add(new Dictionary<string, string>(aPola));
			return 0;
		}

		public int LlPrintFieldsEnd()
		{
			// Always 0 here, so a caller's loop that repeats this call on LL_WRN_REPEAT_DATA, as
			// List & Label can answer for a footer that needs another page, runs once.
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

		/// <summary>Shows the pages of a preview job (a job printed elsewhere has no preview).</summary>
		public void LlPreviewDisplay(string projectFile, string path, IntPtr parent)
		{
			if (eTryb != LlPrintMode.Preview) return;
			using (PrintDocument oDok = Dokument())
			using (PrintPreviewDialog oPodglad = new PrintPreviewDialog())
			{
				oPodglad.Text = "Podgląd wydruku - " + Path.GetFileName(projectFile);
				oPodglad.Document = oDok;
				oPodglad.ShowDialog();
			}
		}

		/// <summary>The designer: the project file, the defined names and functions; a function can be evaluated.</summary>
		public int LlDefineLayout(IntPtr parent, string title, LlProject project, string projectFile)
		{
			// A plain form stands in for the List & Label designer here: edits to the project text
			// are never saved, and Enter in the bottom box fills that line with the current
			// variables.
			cProjekt = projectFile;
			using (Form oOkno = new Form())
			{
				oOkno.Text = title + " - " + projectFile;
				oOkno.Size = new Size(560, 460);
				TextBox oPlik = new TextBox { Name = "oPlik", Dock = DockStyle.Top, Height = 160, Multiline = true, ScrollBars = ScrollBars.Both,
					Text = string.Join(Environment.NewLine, Wzory()) };
				ListBox oLista = new ListBox { Name = "oLista", Dock = DockStyle.Fill };
				oLista.Items.AddRange(aZmienne.Keys.Select(v => "Zmienna: " + v).Concat(aPola.Keys.Select(k => "Pole: " + k))
					.Concat(oLl.DesignerFunctions.Select(f => "Funkcja: " + f.GroupName + "." + f.FunctionName + " - " + f.Description)).ToArray());
				TextBox oWzor = new TextBox { Dock = DockStyle.Bottom, Name = "oWzor" };
				Label oWynik = new Label { Dock = DockStyle.Bottom, Name = "oWynik", Height = 20 };
				oWzor.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) oWynik.Text = Wypelnij(oWzor.Text, aZmienne); };
				oOkno.Controls.Add(oLista);
				oOkno.Controls.Add(oPlik);
				oOkno.Controls.Add(oWzor);
				oOkno.Controls.Add(oWynik);
				oOkno.ShowDialog();
			}
			return 0;
		}

		/// <summary>The lines of the project file; without one, a line per variable and a table of the fields.</summary>
		private List<string> Wzory()
		{
			if (File.Exists(cProjekt))
				return File.ReadAllLines(cProjekt).ToList();
			List<string> aPolaStr = aPola.Keys.Concat(aStrony.SelectMany(s => s.aWiersze).SelectMany(w => w.Keys)).Distinct().ToList();
			List<string> aWzory = aZmienne.Keys.Select(v => aObrazy.Contains(v) ? "{" + v + "}" : v + ": {" + v + "}").ToList();
			if (aPolaStr.Count > 0)
			{
				aWzory.Add(string.Join(" | ", aPolaStr));
				aWzory.Add(string.Join(" | ", aPolaStr.Select(p => "{" + p + "}")));
			}
			return aWzory;
		}

		/// <summary>Replaces {Name} and {Function(arg)} in a line.</summary>
		private string Wypelnij(string cLinia, Dictionary<string, string> aWart)
		{
			return rPole.Replace(cLinia, m =>
			{
				string cNazwa = m.Groups[1].Value.Trim();
				if (!m.Groups[2].Success)
					return aWylaczone.Contains(cNazwa) ? "" : aWart.ContainsKey(cNazwa) ? aWart[cNazwa] : m.Value;
				DesignerFunction oFun = oLl.DesignerFunctions.FirstOrDefault(f => f.FunctionName == cNazwa);
				if (oFun == null) return m.Value;
				string cArg = m.Groups[2].Value.Trim();
				object oParam = aWart.ContainsKey(cArg) ? aWart[cArg] : cArg.Trim('"');
				if (oFun.Parameter1.Type == LlParamType.Double && Convert.ToString(oParam) != "")
					oParam = Convert.ToDouble(Convert.ToString(oParam).Replace(',', '.'), CultureInfo.InvariantCulture);
				return Convert.ToString(oFun.Evaluate(oParam), CultureInfo.InvariantCulture);
			});
		}

		/// <summary>A page as lines: text, or the path of an image of a drawing variable.</summary>
		private List<string> Linie(Strona oStrona, out HashSet<int> aObrazyNr)
		{
			List<string> aLinie = new List<string>();
			aObrazyNr = new HashSet<int>();
			foreach (string cWzor in Wzory())
			{
				List<string> aNazwy = rPole.Matches(cWzor).Cast<Match>().SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value }).ToList();
				if (aNazwy.Any(n => aObrazy.Contains(n) && !aWylaczone.Contains(n)))
					aObrazyNr.Add(aLinie.Count);
				if (oStrona.aWiersze.Any(w => aNazwy.Any(w.ContainsKey)))
					foreach (Dictionary<string, string> aWiersz in oStrona.aWiersze)
						aLinie.Add(Wypelnij(cWzor, aWiersz.Concat(oStrona.aZmienne.Where(v => !aWiersz.ContainsKey(v.Key))).ToDictionary(v => v.Key, v => v.Value)));
				else if (!aNazwy.Any(aPola.ContainsKey) || oStrona.aWiersze.Count > 0)
					aLinie.Add(Wypelnij(cWzor, oStrona.aZmienne));
			}
			return aLinie;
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
				HashSet<int> aObrazyNr;
				List<string> aLinie = Linie(aStrony[nStrona], out aObrazyNr);
				using (Font f = new Font(FontFamily.GenericSansSerif, 9f))
				{
					float y = e.MarginBounds.Top;
					for (int i = 0; i < aLinie.Count; i++)
						if (aObrazyNr.Contains(i) && File.Exists(aLinie[i]))
							using (Image oObraz = Image.FromFile(aLinie[i]))
							{
								e.Graphics.DrawImage(oObraz, e.MarginBounds.Left, y);
								y += oObraz.Height;
							}
						else
						{
							e.Graphics.DrawString(aLinie[i], f, Brushes.Black, e.MarginBounds.Left, y);
							y += f.Height;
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
					HashSet<int> aObrazyNr;
					List<string> aLinie = Linie(oStrona, out aObrazyNr);
					for (int i = 0; i < aLinie.Count; i++)
						if (aObrazyNr.Contains(i) && File.Exists(aLinie[i]))
							oDok.Add(iTextSharp.text.Image.GetInstance(File.ReadAllBytes(aLinie[i])));
						else
							oDok.Add(new iTextSharp.text.Paragraph(aLinie[i] == "" ? " " : aLinie[i], oFont));
				}
				oDok.Close();
			}
		}
	}
}
