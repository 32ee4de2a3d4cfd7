// Stand-in for combit List & Label 19: only the members ZaldaRex calls. The layout (project) file is
// plain text, read by LlCore: each line prints with the names it holds filled in; without the file, a page
// lists the defined variables ("name: value") above a table of the printed field rows. Output goes to a
// preview window, the default printer, or a PDF file (Export.Path + Export.File); the designer is a window
// listing the project's variables, fields and designer functions, where a function can be tried.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using combit.ListLabel19.DataProviders;

namespace combit.ListLabel19
{
	public enum LlLanguage { Default, Polish }
	public enum LlProject { List = 1, Label = 2, Card = 3 }
	public enum LlPrintMode { Normal, Export, Preview }
	public enum LlBoxType { None, Wait, BridgeWait }
	public enum LlFieldType { Text = 1, Numeric = 2, Date = 3, Boolean = 4, Drawing = 5 }
	public enum LlDeclareChartRow { ForObjects, ForTableColumns }
	public enum LlExtensionType { Export }
	public enum LlExportOption { AllLLXFormats }
	public enum LlParamType { Double, Date, String, Bool }
	public enum LlDesignerAction { SaveProject = 1, SaveLayoutAs, FileSave, FilePageSetup, EditCopyProject, OptionsPerLayoutSettings }
	public enum LlOption
	{
		CurrentDirectory = 200, DebugLevel, ExportFrames, PreprocessVariableData, ProgressIndicator,
		ProjectStartOnFirstCall, TransactionalData, Unit, UpdateFields
	}

	public class AutoDefineNewPageEventArgs : EventArgs
	{
		public int PageNumber { get; internal set; }
	}

	public class EvaluateFunctionEventArgs : EventArgs
	{
		public object Parameter1 { get; set; }
		public object ResultValue { get; set; }
	}

	public class DesignerFunctionParameter
	{
		public LlParamType Type { get; set; }
		public string Description { get; set; }
	}

	public class DesignerFunction
	{
		public DesignerFunction() { Parameter1 = new DesignerFunctionParameter(); }

		public string FunctionName { get; set; }
		public string GroupName { get; set; }
		public string Description { get; set; }
		public int MinimalParameters { get; set; }
		public int MaximumParameters { get; set; }
		public DesignerFunctionParameter Parameter1 { get; private set; }
		public LlParamType ResultType { get; set; }
		public event EventHandler<EvaluateFunctionEventArgs> EvaluateFunction;

		/// <summary>Evaluates the function as the designer does when a formula calls it.</summary>
		public object Evaluate(object oParam)
		{
			EvaluateFunctionEventArgs e = new EvaluateFunctionEventArgs { Parameter1 = oParam };
			if (EvaluateFunction != null) EvaluateFunction(this, e);
			return e.ResultValue;
		}
	}

	public class DesignerWorkspace
	{
		public DesignerWorkspace() { ProhibitedActions = new List<LlDesignerAction>(); }

		public List<LlDesignerAction> ProhibitedActions { get; private set; }
	}

	public class ExportOptions : Dictionary<string, LlExportOption>
	{
		public new void Add(LlExportOption option, string value) { this[value] = option; }
	}

	public class VariableCollection : Dictionary<string, object>
	{
	}

	public class ListLabel : IDisposable
	{
		private static int nLicznik;

		/// <summary>
		/// The language argument is ignored here, while List &amp; Label uses it for the language
		/// of its dialogs.
		/// </summary>
		public ListLabel(LlLanguage language)
		{
			Core = new LlCore(this, ++nLicznik);
			DesignerFunctions = new List<DesignerFunction>();
			DesignerWorkspace = new DesignerWorkspace();
			ExportOptions = new ExportOptions();
			Variables = new VariableCollection();
		}

		public bool IncrementalPreview { get; set; }
		public bool AutoShowPrintOptions { get; set; }
		public bool AutoShowSelectFile { get; set; }
		public bool AutoFileAlsoNew { get; set; }
		public string LicensingInfo { get; set; }
		public string AutoProjectFile { get; set; }
		public LlPrintMode AutoDestination { get; set; }
		public object DataSource { get; set; }
		public LlCore Core { get; private set; }
		public List<DesignerFunction> DesignerFunctions { get; private set; }
		public DesignerWorkspace DesignerWorkspace { get; private set; }
		public ExportOptions ExportOptions { get; private set; }
		public VariableCollection Variables { get; private set; }
		public event EventHandler<AutoDefineNewPageEventArgs> AutoDefineNewPage;

		/// <summary>
		/// The showFileSelect argument is ignored here, where List &amp; Label can first show a
		/// dialog to choose the project file.
		/// </summary>
		public void Design(string title, LlProject project, string projectFile, bool showFileSelect)
		{
			Core.LlDefineVariableStart();
			foreach (KeyValuePair<string, object> v in Variables)
				Core.LlDefineVariableExt(v.Key, Convert.ToString(v.Value), LlFieldType.Text);
			DataTable oTab = Tabela(projectFile);
			if (oTab != null)
				foreach (DataColumn c in oTab.Columns)
					Core.LlDefineFieldExt(c.ColumnName, "", LlFieldType.Text);
			Core.LlDefineLayout(IntPtr.Zero, title, project, projectFile);
		}

		/// <summary>Prints the variables and the rows of the data source to AutoDestination.</summary>
		public void Print(LlProject project, string projectFile)
		{
			Core.LlPrintWithBoxStart(project, projectFile, AutoDestination, LlBoxType.BridgeWait, IntPtr.Zero, "");
			if (AutoDestination == LlPrintMode.Export)
			{
				Core.LlXSetParameter(LlExtensionType.Export, "PDF", "Export.Path", Path.GetDirectoryName(Path.GetFullPath(projectFile)) + Path.DirectorySeparatorChar);
				Core.LlXSetParameter(LlExtensionType.Export, "PDF", "Export.File", Path.GetFileNameWithoutExtension(projectFile) + ".pdf");
			}
			// Each variable goes in as text, with dates as yyyy-MM-dd, while List & Label declares
			// a DateTime value as a date variable.
			foreach (KeyValuePair<string, object> v in Variables)
				Core.LlDefineVariableExt(v.Key, v.Value is DateTime ? ((DateTime)v.Value).ToString("yyyy-MM-dd") : Convert.ToString(v.Value), LlFieldType.Text);
			Core.LlPrint();
			DataTable oTab = Tabela(projectFile);
			if (oTab != null)
				foreach (DataRow r in oTab.Rows)
				{
					foreach (DataColumn c in oTab.Columns)
						Core.LlDefineFieldExt(c.ColumnName, Convert.ToString(r[c]), LlFieldType.Text);
					while (Core.LlPrintFields() == LlCore.LL_WRN_REPEAT_DATA)
						Core.LlPrint();
				}
			Core.LlPrintFieldsEnd();
			Core.LlPrintEnd();
			if (AutoDestination == LlPrintMode.Preview)
				Core.LlPreviewDisplay(projectFile, "", IntPtr.Zero);
		}

		internal void NowaStrona(int nStrona)
		{
			if (AutoDefineNewPage != null)
				AutoDefineNewPage(this, new AutoDefineNewPageEventArgs { PageNumber = nStrona });
		}

		/// <summary>
		/// Only these two provider types give rows. Any other DataSource, such as a DataTable,
		/// prints no rows here, though List &amp; Label binds such sources.
		/// </summary>
		private DataTable Tabela(string projectFile)
		{
			if (DataSource is AdoDataProvider)
				return ((AdoDataProvider)DataSource).Tabela();
			if (DataSource is SqlConnectionDataProvider)
				return ((SqlConnectionDataProvider)DataSource).Tabela(projectFile);
			return null;
		}

		/// <summary>
		/// Nothing is released here, while List &amp; Label's Dispose closes its native job.
		/// </summary>
		public void Dispose()
		{
		}
	}
}

namespace combit.ListLabel19.DataProviders
{
	public class AdoDataProvider
	{
		private readonly DataSet oSet;

		public AdoDataProvider(DataSet dataSet) { oSet = dataSet; }

		/// <summary>
		/// Only the first table of the DataSet is offered, with no relations, where List &amp;
		/// Label offers all its tables and their relations.
		/// </summary>
		internal DataTable Tabela() { return oSet.Tables.Count > 0 ? oSet.Tables[0] : null; }
	}

	/// <summary>Serves the first table of the connection's database with a column the project file names ({Name}), or its first table.</summary>
	public class SqlConnectionDataProvider
	{
		private readonly System.Data.SqlClient.SqlConnection oCon;

		public SqlConnectionDataProvider(System.Data.SqlClient.SqlConnection connection) { oCon = connection; }

		internal DataTable Tabela(string projectFile)
		{
			HashSet<string> aNazwy = new HashSet<string>(File.Exists(projectFile) ? File.ReadAllLines(projectFile).SelectMany(LlCore.Nazwy) : new string[0]);
			DataTable oTab = new DataTable();
			oCon.Open();
			try
			{
				List<string> aTabele = new List<string>();
				using (var oCmd = new System.Data.SqlClient.SqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME", oCon))
				using (var oRd = oCmd.ExecuteReader())
					while (oRd.Read())
						aTabele.Add(oRd.GetString(0));
				// Only this one table is read, where List & Label offers every table of the
				// database with their relations.
				string cTabela = aTabele.FirstOrDefault(t => Wypelnij(new DataTable(), "SELECT TOP 0 * FROM ", t).Columns.Cast<DataColumn>().Any(c => aNazwy.Contains(c.ColumnName)))
					?? aTabele.FirstOrDefault();
				if (cTabela != null)
					Wypelnij(oTab, "SELECT * FROM ", cTabela);
			}
			finally { oCon.Close(); }
			return oTab;
		}

		private DataTable Wypelnij(DataTable oTab, string cSelect, string cTabela)
		{
			new System.Data.SqlClient.SqlDataAdapter(cSelect + "[" + cTabela.Replace("]", "]]") + "]", oCon).Fill(oTab);
			return oTab;
		}
	}
}
