/*
 * Runs List & Label 19 report jobs that are described by an XML file loaded into RaportXml. A job
 * either binds a SQL data source or replays a scripted sequence of engine commands, and it can
 * sign exported PDFs and store them in SQL Server. The constructor loads the XML, then DoIt picks
 * a path from cMode: "Q" goes to DoItSql, "M" runs DoItCmd once per group, and any other value
 * runs DoItCmd once. Each job builds a fresh ListLabel configured by SetDesigner, which also
 * registers the custom designer functions. Outcomes come back through public fields (lErr, cErr,
 * cStack, cLastMsg, nPages) rather than return values. SignPdf keeps the chosen certificate in
 * fields between calls.
 */
using Chilkat;
using combit.ListLabel19;
using combit.ListLabel19.DataProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using SqlClient = System.Data.SqlClient;

namespace ZaldaRex
{
    internal class RaportLl
    {
        /// <summary>
        /// Parsed job description, created once in the constructor and read by every job method;
        /// DoIt also writes PitId and SignPdf into it per group.
        /// </summary>
        private RaportXml oRaport;
        /// <summary>
        /// Return code that LlPrintFields and LlPrintFieldsEnd give when the current rows did not
        /// fit; PrintField and PrintFieldEnd keep retrying while they get it.
        /// </summary>
        private const int LL_WRN_REPEAT_DATA = -998;
        /// <summary>
        /// Set to true by any caught job exception and by any unrecognised script command; it is
        /// never reset here, so it stays true across later jobs on the same instance.
        /// </summary>
        public bool lErr;
        /// <summary>
        /// Optional message sink; SetObj casts it to ListBox, so any non-null value must be a
        /// ListBox or SetObj throws InvalidCastException.
        /// </summary>
        public object oObj;
        /// <summary>
        /// Engine job handle of the most recent ListLabel created by DoItSql or DoItCmd; it is
        /// stored before the job runs and is not cleared after Dispose.
        /// </summary>
        public int nJob;
        /// <summary>
        /// When true, a DoItCmd run that started a box print but never reached LlPreview opens the
        /// fallback designer.
        /// </summary>
        public bool lDesigner;
        /// <summary>
        /// Counts AutoDefineNewPage events during DoItSql printing; SaveSqlPages reads it once
        /// printing ends.
        /// </summary>
        public int nPages;
        public NotifyIcon trayIcon;
        /// <summary>
        /// Certificate-store certificate picked in the dialog, used by the PDFSigner branch of
        /// SignPdf.
        /// </summary>
        private X509Certificate2 cert;
        /// <summary>
        /// Dialog result cached across SignPdf calls, so the certificate dialog appears only until
        /// one certificate has been chosen.
        /// </summary>
        private ZaldaRex.Okna.Certyfikat Certyfikat;
        /// <summary>
        /// Smartcard certificate for the Chilkat signing branch; like Certyfikat it persists across
        /// calls on this instance.
        /// </summary>
        private Chilkat.Cert certusb;
        /// <summary>
        /// Written by GetSqlCmd: it ends false if any attempt in the most recent call failed, even
        /// when a later retry succeeded.
        /// </summary>
        private bool LastOk;

        /// <summary>
        /// Registers all nine custom functions on the given engine; SetDesigner calls this for
        /// every new ListLabel, because each instance has its own DesignerFunctions collection.
        /// </summary>
        private void DefineFun(ref combit.ListLabel19.ListLabel oLl)
        {
            AddSelnoviaVer(ref oLl);
            AddSelnoviaSlow(ref oLl);
            AddSelnoviaG2N(ref oLl);
            AddSelnoviaN2G(ref oLl);
            AddSelnoviaGodz2Min(ref oLl);
            AddSelnoviaMin2Godz(ref oLl);
            AddSelnoviaSqlC(ref oLl);
            AddSelnoviaSqlN(ref oLl);
            AddSelnoviaSqlD(ref oLl);
        }

        /// <summary>
        /// Declares a function with zero or one numeric argument; the evaluator ignores the
        /// argument whatever its value.
        /// </summary>
        private void AddSelnoviaVer(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "SelnoviaVersion";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja zwraca numer wersji systemu Gartevik.";
            df.MinimalParameters = 0;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Tryb (wartość : 0 - domyślne)";
            df.ResultType = LlParamType.String;
            df.EvaluateFunction += SelnoviaVer_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Returns a fixed version string, whatever argument is passed.
        /// </summary>
        private void SelnoviaVer_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            e.ResultValue = "4.20.0004";
        }

        /// <summary>
        /// Declares a one-argument numeric function that returns text; the work happens in
        /// SelnoviaSlow_EvaluateFunction.
        /// </summary>
        private void AddSelnoviaSlow(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "Slownie";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja zwraca wyrażenie Słownie.";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Kwota/Liczba";
            df.ResultType = LlParamType.String;
            df.EvaluateFunction += SelnoviaSlow_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Converts the argument to decimal and passes it to Slownie.GetSlownie. Any conversion or
        /// formatting failure becomes an "Error : ..." string result, so the report shows the
        /// problem instead of aborting.
        /// </summary>
        private void SelnoviaSlow_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            decimal n = 0;
            try
            {
                n = Convert.ToDecimal(e.Parameter1);
                e.ResultValue = Slownie.GetSlownie(n);
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Declares the clock-to-decimal converter; the argument is a number whose two decimal
        /// digits are read as minutes.
        /// </summary>
        private void AddSelnoviaG2N(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "Godz2Num";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja konwertuje godzinę na liczbę (np. 7.30 na 7.50).";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Kwota/Liczba";
            df.ResultType = LlParamType.Double;
            df.EvaluateFunction += SelnoviaG2N_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Reads the two digits after the point as minutes and rescales them to hundredths of an
        /// hour. Every exception is turned into an "Error : ..." text result, even though the
        /// function is declared as returning Double.
        /// </summary>
        private void SelnoviaG2N_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            decimal n = 0;
            try
            {
                n = Convert.ToDecimal(e.Parameter1);
                // Truncate keeps the whole hours, e.g. 7.30 gives i = 7.
                int i = Convert.ToInt32(Math.Truncate(n));
                // Worked example for 7.30: 730 - 700 = 30 minutes, 30 * 100 / 60 = 50 in integer
                // arithmetic, 50 / 100 = 0.50, so the result is 7.50. The integer division
                // truncates, so 7.20 gives 2000 / 60 = 33 and a result of 7.33. Convert.ToInt32
                // rounds n * 100 to the nearest integer, so digits past the second decimal are
                // rounded, not dropped.
                decimal d = Convert.ToDecimal((Convert.ToInt32(n * 100) - (i * 100)) * 100 / 60) / 100;
                n = Convert.ToDecimal(i) + d;
                e.ResultValue = n;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Declares the inverse of Godz2Num; the argument's two decimal digits are read as
        /// hundredths of an hour.
        /// </summary>
        private void AddSelnoviaN2G(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "Num2Godz";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja konwertuje liczbę na godzinę (np. 7.50 na 7.30).";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Kwota/Liczba";
            df.ResultType = LlParamType.Double;
            df.EvaluateFunction += SelnoviaN2G_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Mirror of SelnoviaG2N_EvaluateFunction: it converts hundredths of an hour back to
        /// minutes and reports failures as an "Error : ..." string.
        /// </summary>
        private void SelnoviaN2G_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            decimal n = 0;
            try
            {
                n = Convert.ToDecimal(e.Parameter1);
                int i = Convert.ToInt32(Math.Truncate(n));
                // Worked example for 7.50: 750 - 700 = 50, 50 * 60 / 100 = 30, 30 / 100 = 0.30, so
                // the result is 7.30. Integer division truncates here too, so 7.33 gives 1980 /
                // 100 = 19 and a result of 7.19; a round trip through Godz2Num can therefore lose
                // a minute.
                decimal d = Convert.ToDecimal((Convert.ToInt32(n * 100) - (i * 100)) * 60 / 100) / 100;
                n = Convert.ToDecimal(i) + d;
                e.ResultValue = n;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Declares the clock-to-minutes function; the evaluator hands the arithmetic to the public
        /// ConvG2Min so other code can reuse it.
        /// </summary>
        private void AddSelnoviaGodz2Min(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "Godz2Min";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja konwertuje godzinę na liczbę minut (np. 7.30 na 450).";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Kwota/Liczba";
            df.ResultType = LlParamType.Double;
            df.EvaluateFunction += SelnoviaGodz2Min_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Converts the argument to decimal and returns ConvG2Min of it; any exception becomes an
        /// "Error : ..." text result.
        /// </summary>
        private void SelnoviaGodz2Min_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            decimal n = 0;
            try
            {
                n = Convert.ToDecimal(e.Parameter1);
                n = ConvG2Min(n);
                e.ResultValue = n;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Splits the value into whole hours and the two decimal digits and treats the digits
        /// directly as minutes. Worked example for 7.30: i = 7, frac = 730 - 700 = 30, result 7 *
        /// 60 + 30 = 450. The minutes are not range-checked, so 7.75 gives 420 + 75 = 495.
        /// </summary>
        public decimal ConvG2Min(decimal nPar)
        {
            decimal n = nPar;
            int i = Convert.ToInt32(Math.Truncate(n));
            int frac = Convert.ToInt32(n * 100) - (i * 100);
            return Convert.ToDecimal(i * 60) + Convert.ToDecimal(frac);
        }

        /// <summary>
        /// Declares the minutes-to-clock function, backed by the public ConvMIn2G.
        /// </summary>
        private void AddSelnoviaMin2Godz(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "Min2Godz";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja konwertuje liczbę minut na godzinę (np. 450 na 7.30).";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.Double;
            df.Parameter1.Description = "Kwota/Liczba";
            df.ResultType = LlParamType.Double;
            df.EvaluateFunction += SelnoviaMin2Godz_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Converts the argument to decimal and returns ConvMIn2G of it; any exception becomes an
        /// "Error : ..." text result.
        /// </summary>
        private void SelnoviaMin2Godz_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            decimal n = 0;
            try
            {
                n = Convert.ToDecimal(e.Parameter1);
                n = ConvMIn2G(n);
                e.ResultValue = n;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Counts whole hours by subtracting 60 repeatedly, then appends the leftover minutes as
        /// two decimal digits. Worked example for 450: seven passes leave 30, so the result is 7 +
        /// 30 / 100 = 7.30. Values below 60, including negative ones, skip the loop, so 45 gives
        /// 0.45 and -30 gives -0.30. Any fractional minutes stay in the remainder, so 450.5 gives
        /// 7.305.
        /// </summary>
        public decimal ConvMIn2G(decimal nPar)
        {
            decimal n = nPar;
            int ihour = 0;
            while (n >= 60)
            {
                ihour = ihour + 1;
                n = n - 60;
            }
            n = Convert.ToDecimal(ihour) + n / 100;
            return n;
        }

        /// <summary>
        /// Declares a text-valued SQL function whose single argument is the query text itself.
        /// </summary>
        private void AddSelnoviaSqlC(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "SqlC";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja zwraca wynik zapytania SQL w postaci znakowej";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.String;
            df.Parameter1.Description = "Zapytanie SQL";
            df.ResultType = LlParamType.String;
            df.EvaluateFunction += SelnoviaSqlC_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Runs the argument as a query on a new connection built from Util.SqlAdo and returns
        /// column 0 of the first row. It returns "" when the connection string is empty or no row
        /// comes back. GetString throws when that column is not a string or is NULL, and the catch
        /// then turns the failure into an "Error : ..." result.
        /// </summary>
        private void SelnoviaSqlC_EvaluateFunction(object sender, EvaluateFunctionEventArgs e) 
        {
            string retVal = "";
            try 
            {
                if (!string.IsNullOrEmpty(Util.SqlAdo))
                {
                    using (SqlClient.SqlConnection conn = new SqlClient.SqlConnection(Util.SqlAdo))
                    {
                        conn.Open();
                        using (SqlClient.SqlCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = e.Parameter1.ToString();
                            // Zero means no command timeout, so a slow query blocks report
                            // evaluation until it finishes.
                            cmd.CommandTimeout = 0;
                            using (SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    retVal = dr.GetString(0);
                                }
                                dr.Close();
                            }
                        }
                        conn.Close();
                    }
                }
                e.ResultValue = retVal;
            } 
            catch (Exception error) 
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Declares the numeric variant of the SQL function; the query text is again the only
        /// argument.
        /// </summary>
        private void AddSelnoviaSqlN(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "SqlN";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja zwraca wynik zapytania SQL w postaci liczbowej";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.String;
            df.Parameter1.Description = "Zapytanie SQL";
            df.ResultType = LlParamType.Double;
            df.EvaluateFunction += SelnoviaSqlN_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Same query path as SqlC, but column 0 of the first row is converted to double. The
        /// result is 0 when there is no connection string or no row; errors, including DBNull
        /// values that cannot be converted, become an "Error : ..." string.
        /// </summary>
        private void SelnoviaSqlN_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            double retVal = 0;
            try
            {
                if (!string.IsNullOrEmpty(Util.SqlAdo))
                {
                    using (SqlClient.SqlConnection conn = new SqlClient.SqlConnection(Util.SqlAdo))
                    {
                        conn.Open();
                        using (SqlClient.SqlCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = e.Parameter1.ToString();
                            cmd.CommandTimeout = 0;
                            using (SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    var nType = dr.GetFieldType(0);
                                    if (nType == typeof(decimal))
                                    {
                                        retVal = Convert.ToDouble(dr.GetDecimal(0));
                                    }
                                    else if (nType == typeof(double))
                                    {
                                        retVal = dr.GetDouble(0);
                                    } 
                                    else if (nType == typeof(int))
                                    {
                                        retVal = Convert.ToDouble(dr.GetInt32(0)); 
                                    } 
                                    else if (nType == typeof(Int16))
                                    {
                                        retVal = Convert.ToDouble(dr.GetInt16(0));
                                    } 
                                    else
                                    {
                                        retVal = Convert.ToDouble(dr.GetValue(0));
                                    }
                                }
                                dr.Close();
                            }
                        }
                        conn.Close();
                    }
                }
                e.ResultValue = retVal;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Declares the date variant of the SQL function.
        /// </summary>
        private void AddSelnoviaSqlD(ref combit.ListLabel19.ListLabel oLl)
        {
            DesignerFunction df = new DesignerFunction();
            df.FunctionName = "SqlD";
            df.GroupName = "Gartevik";
            df.Description = "Funkcja zwraca wynik zapytania SQL w postaci daty";
            df.MinimalParameters = 1;
            df.MaximumParameters = 1;
            df.Parameter1.Type = LlParamType.String;
            df.Parameter1.Description = "Zapytanie SQL";
            df.ResultType = LlParamType.Date;
            df.EvaluateFunction += SelnoviaSqlD_EvaluateFunction;
            oLl.DesignerFunctions.Add(df);
        }

        /// <summary>
        /// Same query path as SqlC, returning column 0 of the first row as a DateTime. The default
        /// is DateTime.Now, so an empty connection string or an empty result set yields the current
        /// moment rather than an empty date.
        /// </summary>
        private void SelnoviaSqlD_EvaluateFunction(object sender, EvaluateFunctionEventArgs e)
        {
            DateTime retVal = DateTime.Now;
            try
            {
                if (!string.IsNullOrEmpty(Util.SqlAdo))
                {
                    using (SqlClient.SqlConnection conn = new SqlClient.SqlConnection(Util.SqlAdo))
                    {
                        conn.Open();
                        using (SqlClient.SqlCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = e.Parameter1.ToString();
                            cmd.CommandTimeout = 0;
                            using (SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    retVal = dr.GetDateTime(0);
                                }
                                dr.Close();
                            }
                        }
                        conn.Close();
                    }
                }
                e.ResultValue = retVal;
            }
            catch (Exception error)
            {
                e.ResultValue = "Error : " + error.Message;
            }
        }

        /// <summary>
        /// Path of the job XML, kept from the constructor.
        /// </summary>
        private string cFile = "";
        /// <summary>
        /// Copied from the XML in the constructor; this class never reads it again, it is exposed
        /// for callers.
        /// </summary>
        public bool lDel = true;
        /// <summary>
        /// Message of the last caught job exception; empty until a failure.
        /// </summary>
        public string cErr = "";
        /// <summary>
        /// Call stack captured by DoItCmd's catch, for callers that report the failure.
        /// </summary>
        public string cStack = "";
        /// <summary>
        /// Name of the script command DoItCmd was running, so a caller can see where a run stopped.
        /// </summary>
        public string cLastMsg = "";
        /// <summary>
        /// Message of the last failed query attempt in GetSqlCmd.
        /// </summary>
        private string cMsg = "";

        /// <summary>
        /// Loads and parses the XML file immediately, so a malformed or missing file fails here,
        /// before any job runs.
        /// </summary>
        public RaportLl(string cMode, string cFileXml)
        {
            cFile = cFileXml;
            oRaport = new RaportXml(cFile);
            oRaport.ReadXml2();
            lDel = oRaport.lDel;
        }

        /// <summary>
        /// Returns the same RaportXml instance the jobs use, so changes a caller makes to it affect
        /// later DoIt calls.
        /// </summary>
        public RaportXml getRaport()
        {
            return oRaport;
        }

        /// <summary>
        /// Only the key "HWND" is accepted, matched case-insensitively; other keys are ignored. The
        /// value is parsed later by the job methods, and anything not parsing to a positive int
        /// means no parent window.
        /// </summary>
        public void SetRaport(string cParam, string cValue)
        {
            if (cParam.ToUpper() == "HWND")
                oRaport.cHwnd = cValue;
        }

        /// <summary>
        /// Prints the pending table rows; each time the engine answers LL_WRN_REPEAT_DATA, LlPrint
        /// moves to the next page and the same rows are printed again, until a different code comes
        /// back.
        /// </summary>
        private void PrintField(ref combit.ListLabel19.ListLabel oLl)
        {
            int nSql = oLl.Core.LlPrintFields();
            while (nSql == LL_WRN_REPEAT_DATA)
            {
                oLl.Core.LlPrint();
                nSql = oLl.Core.LlPrintFields();
            }
        }

        /// <summary>
        /// Same retry pattern for the closing part of a table, but without calling LlPrint; the
        /// loop repeats LlPrintFieldsEnd until it stops returning LL_WRN_REPEAT_DATA.
        /// </summary>
        private void PrintFieldEnd(ref combit.ListLabel19.ListLabel oLl)
        {
            int nSql = oLl.Core.LlPrintFieldsEnd();
            while (nSql == LL_WRN_REPEAT_DATA)
            {
                nSql = oLl.Core.LlPrintFieldsEnd();
            }
        }

        /// <summary>
        /// Appends a progress or diagnostic line to the ListBox in oObj and writes a log entry; it
        /// does nothing when oObj is null.
        /// </summary>
        private void SetObj(string cTekst)
        {
            if (oObj != null)
            {
                Util.SaveLog("Obj nie jest null");
                ListBox oListBox = (ListBox)oObj;
                if (oListBox != null)
                    oListBox.Items.Add(cTekst);
            }
        }

        /// <summary>
        /// Blocks the designer's save, save-as, page setup, project copy and per-layout option
        /// actions, plus two further raw action values, so a designer session cannot write the
        /// layout back. AutoFileAlsoNew is turned off as well.
        /// </summary>
        private void DisableDesigner(ref combit.ListLabel19.ListLabel oLl)
        {
            oLl.AutoFileAlsoNew = false;
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.SaveProject);
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.SaveLayoutAs);
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.FileSave);
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.FilePageSetup);
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.EditCopyProject);
            oLl.DesignerWorkspace.ProhibitedActions.Add(LlDesignerAction.OptionsPerLayoutSettings);
            oLl.DesignerWorkspace.ProhibitedActions.Add((LlDesignerAction)(-2));
            oLl.DesignerWorkspace.ProhibitedActions.Add((LlDesignerAction)(-1));
        }

        /// <summary>
        /// The lSetDef block applies engine defaults: the export formats offered, incremental
        /// preview, suppressed print options, licensing, debug level and several core options.
        /// Transactional data, frame export and the custom function registration are applied on
        /// every call, because each job creates a new ListLabel that needs them.
        /// </summary>
        private void SetDesigner(ref combit.ListLabel19.ListLabel oLl, bool lSetDef)
        {

            if (lSetDef )
            {
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "RTF");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "HTML");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "PDF");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "MHTML");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "XML");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "PICTURE_JPEG");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "PICTURE_BMP");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "XLS");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "DOCX");
                oLl.ExportOptions.Add(LlExportOption.AllLLXFormats, "SVG");
                oLl.IncrementalPreview = true;
                oLl.AutoShowPrintOptions = false;
                oLl.LicensingInfo = "LICENSING_INFO_PLACEHOLDER";
                oLl.Core.LlSetOption(LlOption.DebugLevel, 5);
                oLl.Core.LlSetOption(LlOption.Unit, 1);
                oLl.Core.LlSetOption(LlOption.ProgressIndicator, 0);
                oLl.Core.LlSetOption(LlOption.CurrentDirectory, 0);
                oLl.Core.LlSetOption(LlOption.UpdateFields, 1);
                oLl.Core.LlSetOption(LlOption.PreprocessVariableData, 1);
                oLl.Core.LlSetOption(LlOption.ProjectStartOnFirstCall, 0);
            }
            oLl.Core.LlSetOption(LlOption.TransactionalData, 1);
            oLl.Core.LlSetOption(LlOption.ExportFrames, 1);
            DefineFun(ref oLl);
        }

        /// <summary>
        /// Chooses the job path from the XML mode. "Q" binds SQL data, "M" repeats a command script
        /// per group, and anything else runs the XML command script once. DoItCmd is always given
        /// an empty suffix here.
        /// </summary>
        public void DoIt(bool lSetDef)
        {
            if (oRaport.cMode == "Q")
            {
                DoItSql(lSetDef);
            }
            else if (oRaport.cMode == "M")
            {
                // The shared commands are fetched once and copied into a new list for each group,
                // so one group's commands never carry over into the next.
                var oCmd = oRaport.GetCmd();
                int nCnt = oRaport.oGrps.Count;
                int i = 0;
                // Progress window for the per-group loop; Application.DoEvents lets it repaint
                // between groups, since the printing runs on the same UI thread.
                using (ProgressForm f = new ProgressForm("Drukowanie"))
                {
                    f.Show();
                    f.SetProgress(0, nCnt, "Przygotowanie...");
                    Application.DoEvents();
                    foreach (var oGrp in oRaport.oGrps)
                    {
                        i++;
                        f.SetProgress(i, nCnt, null);
                        Application.DoEvents();
                        var oComs = new List<Commands>();
                        foreach (var oCom in oCmd) oComs.Add(oCom);
                        // PitId and SignPdf must be set before DoItCmd, because SignPdf,
                        // SendSignPdf and SaveSql read them when the script reaches LlPreview.
                        // Example: a group with Id 15 signs to cPdfDir + "Pit_ZaldaRex_15.Pdf".
                        oRaport.PitId = oGrp.Id;
                        oRaport.SignPdf = oRaport.cPdfDir + "Pit_ZaldaRex_" + oGrp.Id + ".Pdf";
                        // Group commands come after the shared ones, so a group can extend the
                        // shared script.
                        foreach (var oCom in oGrp.Commands) oComs.Add(oCom);
                        DoItCmd(lSetDef, oComs, "");
                    }
                    f.SetProgress(i, nCnt, "Gotowe.");
                    Application.DoEvents();
                    f.Close();
                }
            }
            else
            {
                DoItCmd(lSetDef, oRaport.GetCmd(), "");
            }
        }

        /// <summary>
        /// Builds a data-bound job: it sets temp paths and the project file, applies SetDesigner,
        /// adds typed variables, attaches a SQL data source, then opens the designer or prints. Any
        /// exception is logged and recorded in lErr and cErr, and the engine is disposed after the
        /// catch, so disposal also happens after a failure.
        /// </summary>
        public void DoItSql(bool lSetDef)
        {
            combit.ListLabel19.ListLabel oLl = new combit.ListLabel19.ListLabel(LlLanguage.Polish);
            nJob = oLl.Core.Handle;
            LlProject nProject = LlProject.List;

            int nhWnd = 0;

            try
            {
                nhWnd = Convert.ToInt32(oRaport.cHwnd);
            }
            catch
            {
                nhWnd = 0;
            }

            try
            {
                oLl.Core.LlSetPrinterDefaultsDir(oRaport.cTempPath);
                oLl.Core.LlPreviewSetTempPath(oRaport.cTempPath);
                oLl.AutoProjectFile = oRaport.cFileLst;

                SetDesigner(ref oLl, lSetDef);

                // Variable types come from the XML. "N" values get '.' replaced by ',' and are
                // parsed with the pl-PL culture, so "12.50" becomes 12.50m. "D" uses
                // Convert.ToDateTime with the current culture. "L" is true only for the exact text
                // "1". Any other type is passed through unchanged.
                foreach (var oVar in oRaport.GetVar())
                {
                    if (oVar.Typ == "N")
                    {
                        string cVal = oVar.Val.ToString();
                        if (cVal.Contains("."))
                            cVal = cVal.Replace(".", ",");
                        oLl.Variables.Add(oVar.Name, Convert.ToDecimal(cVal, System.Globalization.CultureInfo.GetCultureInfo("pl-PL")));
                    }
                    else if (oVar.Typ == "D")
                    {
                        oLl.Variables.Add(oVar.Name, Convert.ToDateTime(oVar.Val));
                    }
                    else if (oVar.Typ == "L")
                    {
                        oLl.Variables.Add(oVar.Name, Convert.ToString(oVar.Val) == "1");
                    }
                    else
                    {
                        oLl.Variables.Add(oVar.Name, oVar.Val);
                    }
                }

                SqlClient.SqlConnection oCon = new SqlClient.SqlConnection(oRaport.cConnect);
                // An empty cSql lets the provider expose the connection's own tables. Otherwise
                // the query is run once with no timeout into an in-memory DataSet, and only that
                // result is offered to the report.
                if (oRaport.cSql == "")
                {
                    SqlConnectionDataProvider oDp = new SqlConnectionDataProvider(oCon);
                    oLl.DataSource = oDp;
                }
                else
                {
                    SqlClient.SqlDataAdapter oAd = new SqlClient.SqlDataAdapter();
                    SqlClient.SqlCommand oCmd = oCon.CreateCommand();
                    oCmd.CommandText = oRaport.cSql;
                    oCmd.CommandTimeout = 0;
                    oAd.SelectCommand = oCmd;
                    DataSet oSet = new DataSet();
                    oCon.Open();
                    oAd.Fill(oSet);
                    oCon.Close();
                    AdoDataProvider oDp = new AdoDataProvider(oSet);
                    oLl.DataSource = oDp;
                }

                // cModeProg "D" opens the designer with saving blocked; any other value prints
                // without file selection or option dialogs.
                if (oRaport.cModeProg == "D")
                {
                    DisableDesigner(ref oLl);
                    oLl.AutoFileAlsoNew = false;
                    oLl.Design(oRaport.cTitle, nProject, oRaport.cFileLst, false);
                }
                else
                {
                    oLl.AutoShowSelectFile = false;
                    oLl.AutoShowPrintOptions = false;
                    // cAction "Print" sends to the printer and "Export" to the export path; any
                    // other value, including empty, shows a preview.
                    if (oRaport.cAction == "Print")
                    {
                        oLl.AutoDestination = LlPrintMode.Normal;
                    }
                    else if (oRaport.cAction == "Export")
                    {
                        oLl.AutoDestination = LlPrintMode.Export;
                    }
                    else
                    {
                        oLl.AutoDestination = LlPrintMode.Preview;
                    }
                    // nPages is reset before the handler is attached, so the count covers only
                    // this print run.
                    nPages = 0;
                    oLl.AutoDefineNewPage += oLl_AutoDefineNewPage;
                    oLl.Print(nProject, oRaport.cFileLst);
                    SaveSqlPages();
                }
            }
            catch (Exception eL)
            {
                Util.SaveLog("Raport error (#2) : /" + eL.Message);
                lErr = true;
                cErr = eL.Message;
            }

            oLl.Dispose();
        }

        private void oLl_AutoDefineNewPage(object sender, AutoDefineNewPageEventArgs e)
        {
            nPages++;
        }

        /// <summary>
        /// Runs the XML's follow-up statement with "%1" replaced by nPages - 1, only when that
        /// statement is non-empty and more than one page event was counted. Example: 3 events turn
        /// "%1" into "2".
        /// </summary>
        private void SaveSqlPages()
        {
            if (!(oRaport.cSqlCmd == "") && nPages > 1)
            {
                using (SqlClient.SqlConnection oCon = new SqlClient.SqlConnection(oRaport.cConnect))
                {
                    oCon.Open();
                    using (SqlClient.SqlCommand oCmd = oCon.CreateCommand())
                    {
                        oCmd.CommandType = CommandType.Text;
                        oCmd.CommandText = oRaport.cSqlCmd.Replace("%1", (nPages - 1).ToString());
                        oCmd.ExecuteNonQuery();
                    }
                    oCon.Close();
                }
            }
        }

        /// <summary>
        /// Interprets the command list one entry at a time against a single ListLabel; the order of
        /// entries is the order of engine calls, so the script must follow the engine's own call
        /// sequence. Local flags track state between commands: lVar after a box print starts, lPdf
        /// for export mode, and lDefLay and lOk for the fallback designer. cAddEx is appended to
        /// the export file name, and a null list falls back to the XML commands.
        /// </summary>
        public void DoItCmd(bool lSetDef, List<Commands> oCommands, string cAddEx)
        {
            combit.ListLabel19.ListLabel oLl = new combit.ListLabel19.ListLabel(LlLanguage.Polish);
            Util.SaveLog("ThreadId=" + Thread.CurrentThread.ManagedThreadId.ToString() + ", Apt=" + Thread.CurrentThread.GetApartmentState().ToString() +
                ", SetDef=" + (lSetDef ? "Yes" : "no"));
            nJob = oLl.Core.Handle;
            bool lDefLay = false;
            bool lOk = false;
            LlProject nProject = LlProject.List;
            IntPtr nhWnd;
            int nhWndI = 0;
            // A missing or non-numeric HWND becomes 0 and IntPtr.Zero; engine calls below pass the
            // handle as parent only when it is positive.
            try
            {
                nhWndI = Convert.ToInt32(oRaport.cHwnd);
                nhWnd = new IntPtr(nhWndI);
            }
            catch
            {
                nhWndI = 0;
                nhWnd = IntPtr.Zero;
            }

            // Temp image files created for base64 variables, deleted in the finally block once the
            // job has ended.
            List<string> lZmien = new List<string>();

            try
            {
                string cPath = "";
                bool lPdf = false;
                string cFileExp = "";
                string cFilePath = "";
                bool lVar = false;
                oLl.AutoProjectFile = oRaport.cFileLst;

                SetDesigner(ref oLl, lSetDef);
                
                if (oCommands == null)
                    oCommands = oRaport.GetCmd();
                var nCnt = oCommands.Count;
                int i = 0;
                decimal nProcent = 0;
                foreach (var oRow in oCommands)
                {
                    cLastMsg = oRow.Cmd;
                    // Integer percentage for the progress box; since i and nCnt are ints, the 3rd
                    // of 8 commands gives 300 / 8 = 37. An empty list never enters the loop, so
                    // nCnt is never zero here.
                    nProcent = ++i * 100 / nCnt;

                    // "LLSetTempPath" sets the printer-defaults and preview directory; cPath is
                    // reused later when the preview is shown and deleted.
                    if (oRow.Cmd == "LLSetTempPath")
                    {
                        cPath = oRow.Name;
                        oLl.Core.LlSetPrinterDefaultsDir(cPath);
                        oLl.Core.LlPreviewSetTempPath(cPath);
                    }
                    else if (oRow.Cmd == "LlPrintSetOptionString" && !ProgParam.lDesign)
                    {
                        oLl.Core.LlPrintSetOptionString(Convert.ToInt32(oRow.Attr[0].Val), oRow.Name);
                    }
                    else if (oRow.Cmd == "cmd")
                    {
                        if (oRow.Name == "StartVar")
                            oLl.Core.LlDefineVariableStart();
                        else if (oRow.Name == "StartChart")
                            oLl.Core.LlDefineChartFieldStart();
                        else if (oRow.Name == "StartField")
                            oLl.Core.LlDefineFieldStart();
                        else if (oRow.Name == "LLBoxStart" && !ProgParam.lDesign)
                        {
                            lDefLay = true;
                            LlPrintMode nMode = LlPrintMode.Preview;
                            string cWork = "";
                            SetObj("LlBoxStart()");
                            for (int j = 0; j < oRow.Attr.Count; j++)
                            {
                                if (oRow.Attr[j].Name == "mode")
                                {
                                    if (oRow.Attr[j].Val.ToString() == "1")
                                        nProject = LlProject.Label;
                                }
                                else if (oRow.Attr[j].Name == "wynik")
                                {
                                    if (oRow.Attr[j].Val.ToString() == "256")
                                        nMode = LlPrintMode.Normal;
                                    else if (oRow.Attr[j].Val.ToString() == "2048")
                                        nMode = LlPrintMode.Export;
                                }
                                else if (oRow.Attr[j].Name == "tekst")
                                {
                                    cWork = oRow.Attr[j].Val.ToString();
                                }
                            }
                            lPdf = nMode == LlPrintMode.Export;
                            LlBoxType nBox = LlBoxType.BridgeWait;
                            oLl.Core.LlPrintWithBoxStart(nProject, oRaport.cFileLst, nMode, nBox,
                                nhWndI > 0 ? nhWnd : IntPtr.Zero, cWork);
                            // From here on, LlDefVar and LlDefField skip names the loaded layout
                            // does not use.
                            lVar = true;
                        }
                        else if (oRow.Name == "LlPrint" && !ProgParam.lDesign)
                        {
                            oLl.Core.LlPrint();
                            oLl.Core.LlPrintSetBoxText("Proszę czekać, trwa przygotowanie wydruku", Convert.ToInt32(nProcent));
                        }
                        else if (oRow.Name == "LlPrintFields")
                        {
                            PrintField(ref oLl);
                            oLl.Core.LlPrintSetBoxText("Proszę czekać, trwa przygotowanie wydruku", Convert.ToInt32(nProcent));
                            SetObj("Cmd : " + oRow.Name);
                        }
                        else if (oRow.Name == "LlPrintFieldsEnd")
                        {
                            PrintFieldEnd(ref oLl);
                            SetObj("Cmd : " + oRow.Name);
                        }
                        else if (oRow.Name == "LlReset" && !ProgParam.lDesign)
                        {
                            oLl.Core.LlPrintResetProjectState();
                        }
                        else
                        {
                            // Unknown "cmd" names mark the run as failed but do not stop it; the
                            // remaining commands still execute.
                            lErr = true;
                            SetObj("runcmd unknown : " + oRow.Name);
                        }
                    }
                    else if (oRow.Cmd == "LlDefVar")
                    {
                        string cName = "";
                        string cType = "";
                        string cEncode = "";
                        string cMimeType = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "name")
                            {
                                cName = oRow.Attr[j].Val.ToString();
                            }
                            else if (oRow.Attr[j].Name == "type")
                            {
                                cType = oRow.Attr[j].Val.ToString();
                            }
                            else if (oRow.Attr[j].Name == "encoding")
                            {
                                cEncode = oRow.Attr[j].Val.ToString();
                            }
                            else if (oRow.Attr[j].Name == "mimetype")
                            {
                                cMimeType = oRow.Attr[j].Val.ToString();
                            }
                        }
                        bool lOkVar = true;
                        // Before the print starts (lVar false), every variable is defined;
                        // afterwards only those the layout reports as used.
                        if (lVar)
                        {
                            if (!oLl.Core.LlPrintIsVariableUsed(cName))
                                lOkVar = false;
                        }
                        if (lOkVar)
                        {
                            if (cType == "D")
                                oLl.Core.LlDefineVariableExt(cName, oRow.Name, LlFieldType.Date + 7);
                            else if (cType == "N")
                                oLl.Core.LlDefineVariableExt(cName, oRow.Name, LlFieldType.Numeric);
                            else if (cType == "L")
                                oLl.Core.LlDefineVariableExt(cName, oRow.Name, LlFieldType.Boolean);
                            else
                            {
                                if (cEncode == "base64" && cMimeType != "")
                                {
                                    var Ext = (cMimeType == "image/png") ? ".png" : ".png";
                                    byte[] imageBytes = Convert.FromBase64String(oRow.Name);
                                    // Guid "N" formatting gives 32 hex digits with no dashes, so
                                    // parallel images never share a temp file name.
                                    var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Ext);
                                    File.WriteAllBytes(path, imageBytes);
                                    oLl.Core.LlDefineVariableExt(cName, path, LlFieldType.Drawing);
                                    lZmien.Add(path);
                                }
                                else
                                {
                                    oLl.Core.LlDefineVariableExt(cName, oRow.Name, LlFieldType.Text);
                                }
                            }
                        }

                    }
                    else if (oRow.Cmd == "LlDefField")
                    {
                        string cName = "";
                        string cType = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "name")
                                cName = oRow.Attr[j].Val.ToString();
                            else if (oRow.Attr[j].Name == "type")
                                cType = oRow.Attr[j].Val.ToString();
                        }
                        bool lOkField = true;
                        if (lVar)
                        {
                            if (!oLl.Core.LlPrintIsFieldUsed(cName))
                                lOkField = false;
                        }
                        if (lOkField)
                        {
                            if (cType == "D")
                                oLl.Core.LlDefineFieldExt(cName, oRow.Name, LlFieldType.Date + 7);
                            else if (cType == "N")
                                oLl.Core.LlDefineFieldExt(cName, oRow.Name, LlFieldType.Numeric);
                            else if (cType == "L")
                                oLl.Core.LlDefineFieldExt(cName, oRow.Name, LlFieldType.Boolean);
                            else
                                oLl.Core.LlDefineFieldExt(cName, oRow.Name, LlFieldType.Text);
                        }

                    }
                    else if (oRow.Cmd == "LlSetOrder")
                    {
                        string cType = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "var")
                                cType = oRow.Attr[j].Val.ToString();
                        }
                        oLl.Core.LlDefineSortOrder(cType, oRow.Name);
                    }
                    else if (oRow.Cmd == "ChartRow")
                    {
                        // Name "1" declares chart rows for objects; any other value declares them
                        // for table columns.
                        oLl.Core.LlPrintDeclareChartRow(oRow.Name == "1" ? LlDeclareChartRow.ForObjects : LlDeclareChartRow.ForTableColumns);
                    }
                    else if (oRow.Cmd == "LlEnable")
                    {
                        string cType = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "Set")
                                cType = oRow.Attr[j].Val.ToString();
                        }
                        try
                        {
                            oLl.Core.LlPrintEnableObject(oRow.Name, cType != ".F.");
                        }
                        catch { }
                    }
                    else if (oRow.Cmd == "LlSetPrinter")
                    {
                        string cType = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "druk")
                                cType = oRow.Attr[j].Val.ToString();
                        }
                        // A project file ending in .LBL, in any letter case, always stores the
                        // printer as a label project; otherwise the current project type is used.
                        if (oRaport.cFileLst.ToUpper().EndsWith(".LBL"))
                            oLl.Core.LlSetPrinterInPrinterFile(LlProject.Label, oRaport.cFileLst, cType);
                        else
                            oLl.Core.LlSetPrinterInPrinterFile(nProject, oRaport.cFileLst, cType);
                    }
                    else if (oRow.Cmd == "LLXSetParameter" && !ProgParam.lDesign)
                    {
                        string cGroup = "";
                        string cOpt = "";
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "Grp")
                                cGroup = oRow.Attr[j].Val.ToString();
                            else if (oRow.Attr[j].Name == "opt")
                                cOpt = oRow.Attr[j].Val.ToString();
                        }
                        // Export.File and Export.Path are remembered for signing after the export;
                        // every parameter, including those two, is still passed to the export
                        // module. Only the ones not captured and not Export.Quiet are echoed to
                        // the message list.
                        if (oRow.Name == "Export.File")
                        {
                            cFileExp = cOpt + cAddEx;
                        }
                        else if (oRow.Name == "Export.Path")
                        {
                            cFilePath = cOpt;
                        }
                        else if (oRow.Name == "Export.Quiet")
                        {
                        }
                        else
                        {
                            SetObj("LlXSetParameter : LlExtensionType.Export " + cGroup + " " + oRow.Name + " " + cOpt);
                        }
                        oLl.Core.LlXSetParameter(LlExtensionType.Export, cGroup, oRow.Name, cOpt);
                    }
                    else if (oRow.Cmd == "LlPreview")
                    {
                        // In design mode this opens the layout designer instead of finishing a
                        // print.
                        if (ProgParam.lDesign)
                        {
                            oLl.Core.LlDefineLayout(IntPtr.Zero, "Kreator", nProject, oRaport.cFileLst);
                        }
                        else
                        {
                            // lOk records that the print was finished normally, which suppresses
                            // the fallback designer after the loop. The preview window is shown
                            // only for non-export runs, and the preview files are deleted in both
                            // cases.
                            lOk = true;
                            oLl.Core.LlPrintEnd();
                            SetObj("Preview mode : " + (lPdf ? "Export" : "Preview"));
                            if (!lPdf)
                                oLl.Core.LlPreviewDisplay(oRaport.cFileLst, cPath, nhWndI > 0 ? nhWnd : IntPtr.Zero);
                            oLl.Core.LlPreviewDeleteFiles(oRaport.cFileLst, cPath);
                            // After an export, a known target path and file name hand the PDF on:
                            // to the send dialog when PitRdp is set, otherwise to local signing.
                            if (lPdf && !string.IsNullOrEmpty(cFilePath) && !string.IsNullOrEmpty(cFileExp))
                            {
                                Util.SaveLog("ZaldaRex.Exe [SignPdf]");
                                if (!string.IsNullOrEmpty(oRaport.PitRdp))
                                {
                                    SendSignPdf(cFilePath + cFileExp + cAddEx);
                                }
                                else
                                {
                                    SignPdf(cFilePath + cFileExp + cAddEx);
                                }
                            }
                        }
                    }
                    else if (oRow.Cmd == "LlDesigner")
                    {
                        // Attribute mode "1" selects a label project; the designer first tries the
                        // caller's window as parent and, if that call throws, retries without a
                        // parent.
                        for (int j = 0; j < oRow.Attr.Count; j++)
                        {
                            if (oRow.Attr[j].Name == "mode" && oRow.Attr[j].Val.ToString() == "1")
                                nProject = LlProject.Label;
                        }
                        SetObj("Designer : " + nhWnd.ToString());
                        DisableDesigner(ref oLl);
                        bool lDefau = false;

                        try
                        {
                            oLl.Core.LlDefineLayout(nhWndI > 0 ? nhWnd : IntPtr.Zero, oRow.Name, nProject, oRaport.cFileLst);
                            lDefau = true;
                        }
                        catch (Exception eL)
                        {
                            Util.SaveLog("Error hwnd : " + nhWndI.ToString() + "/" + eL.Message);
                        }
                        if (!lDefau)
                        {
                            oLl.Core.LlDefineLayout(IntPtr.Zero, oRow.Name, nProject, oRaport.cFileLst);
                        }

                    }
                    else
                    {
                        // Unknown top-level commands mark the run as failed and are listed, but
                        // the loop continues.
                        lErr = true;
                        SetObj("cmd : " + oRow.Cmd + " " + oRow.Name);
                    }

                }
            }
            catch (Exception eL)
            {
                Util.SaveLog("Raport error : " + eL.Message);
                lErr = true;
                cErr = eL.Message;
                // Environment.StackTrace gives the current call path to this method, while
                // eL.StackTrace gives where the exception was thrown inside the try; both are
                // logged.
                cStack = Environment.StackTrace;
                Util.SaveLog("Stack (#1) : " + cStack);
                Util.SaveLog("Stack (#2) : " + eL.StackTrace);
            }
            finally
            {
                Util.SaveLog("Zamknięcie petli wydruku");
                // Temp image files are removed even after a failure; a file still locked by the
                // engine is left behind silently.
                foreach (var cFilZ in lZmien)
                {
                    try
                    {
                        File.Delete(cFilZ);
                    }
                    catch
                    { }
                }
            }
            // If a box print started but never reached LlPreview, and the caller allowed it
            // through lDesigner, the layout opens in a save-blocked designer so the user can
            // inspect it.
            if (lDefLay && !lOk && lDesigner)
            {
                SetObj("Błąd wydruku - uruchamiam kreatora");
                DisableDesigner(ref oLl);
                oLl.Core.LlDefineLayout(nhWndI > 0 ? nhWnd : IntPtr.Zero, "Kreator awaryjny", nProject, oRaport.cFileLst);
            }

            oLl.Dispose();
        }

        /// <summary>
        /// Runs only when the signed-file path, connection string and PitId are all set. It shows a
        /// modal dialog in "SENDPDF" mode for the exported file together with the XML's Pit
        /// definition, then deletes the SignPdf file once the dialog closes.
        /// </summary>
        private void SendSignPdf(string cFile)
        {
            if (!string.IsNullOrEmpty(oRaport.SignPdf) && !string.IsNullOrEmpty(oRaport.cConnect) && !string.IsNullOrEmpty(oRaport.PitId))
            {
                oDlg fDlg = new oDlg("SENDPDF", cFile, oRaport.GetPitDef() );
                fDlg.ShowDialog();
                File.Delete(oRaport.SignPdf);
            }
        }

        /// <summary>
        /// Signs the exported file into oRaport.SignPdf and, when a connection string and PitId are
        /// present, stores it through SaveSql and deletes the local copy only after the save
        /// succeeds. The Chilkat smartcard path is used when certusb is set; otherwise the
        /// PDFSigner path is used when cert is set. With neither set, nothing happens.
        /// </summary>
        private void SignPdf(string cFile)
        {
            if (!string.IsNullOrEmpty(oRaport.SignPdf))
            {
                // The Chilkat bundle unlock is attempted on every call; its result is only logged,
                // and signing continues either way.
                Global oClChil = new Chilkat.Global();
                bool success;
                // Odblokowanie (zalecane przez wsparcie)
                success = oClChil.UnlockBundle("CHILKAT_UNLOCK_CODE");
                Util.SaveLog("ChilKat:Odblokowany : " + (success ? "OK" : "nie") + ", Status : " + oClChil.UnlockStatus.ToString());
                // The metadata is used only by the PDFSigner branch; the smartcard branch signs
                // without it.
                MetaData oMeta = new MetaData();
                oMeta.Author = "Gartevik Software ITC";
                oMeta.Title = "Pit";
                oMeta.Subject = "Deklaracja PIT";
                oMeta.Keywords = "Pit";
                oMeta.Creator = "Gartevik PIT";
                oMeta.Producer = "ZaldaRex";
                // The certificate dialog runs only while no certificate has been chosen. A UsbKey
                // choice creates an empty Chilkat certificate that is later loaded from the
                // smartcard; otherwise the dialog's Chilkat or X509 certificate is kept.
                // Cancelling leaves all three fields null, so nothing is signed and the dialog
                // appears again next time.
                if (Certyfikat == null)
                {
                    var oDlg = new ZaldaRex.Okna.Certyfikaty();
                    oDlg.TopMost = true;
                    oDlg.ModeCert = true;
                    oDlg.Focus();
                    oDlg.ShowDialog();
                    Certyfikat = oDlg.GetCertyfikat();
                    if (Certyfikat != null)
                    {
                        if (Certyfikat.UsbKey)
                        {
                            certusb = new Chilkat.Cert();
                        }
                        else if (Certyfikat.CertUsb != null)
                        {
                            certusb = Certyfikat.CertUsb;
                        }
                        else if (Certyfikat.x509Cert != null)
                        {
                            cert = Certyfikat.x509Cert;
                        }
                    }
                }
                if (certusb != null)
                {
                    Util.SaveLog("ChilKat : LoadFile :" + cFile);
                    Pdf pdf = new Pdf();
                    success = pdf.LoadFile(cFile);
                    if (!success)
                    {
                        Util.SaveLog("Error Sign PDF (loadfile) : " + pdf.LastErrorText);
                        return;
                    }
                    // The PIN is asked on every signing, even though the certificate object is
                    // reused.
                    var oDlg = new ZaldaRex.Okna.GetPin();
                    oDlg.ShowDialog();
                    if (oDlg.RetVal)
                    {
                        certusb.SmartCardPin = oDlg.PinCode;
                        // Signature options passed to Chilkat: include the signing-certificate-v2
                        // and signing-time attributes and make the signature invisible.
                        Chilkat.JsonObject Json = new Chilkat.JsonObject();
                        Json.UpdateInt("signingCertificateV2", 1);
                        Json.UpdateInt("signingTime", 1);
                        Json.UpdateBool("invisibleSignature", true);
                        certusb.LoadFromSmartcard("");
                        Util.SaveLog("GetCertName : " + CertName(certusb));
                        Util.SaveLog("GetCertSerialNum : " + GetSerialNum(certusb));
                        // Each Chilkat step that reports failure logs LastErrorText and returns,
                        // leaving any SQL save undone.
                        success = pdf.SetSigningCert(certusb);
                        if (!success)
                        {
                            Util.SaveLog("Error Sign PDF (setcert) : " + pdf.LastErrorText);
                            return;
                        }
                        success = pdf.SignPdf(Json, oRaport.SignPdf);
                        if (!success)
                        {
                            Util.SaveLog("Error Sign PDF (sign) : " + pdf.LastErrorText);
                            return;
                        }
                        if (!string.IsNullOrEmpty(oRaport.cConnect) && !string.IsNullOrEmpty(oRaport.PitId))
                        {
                            if (SaveSql(System.IO.File.ReadAllBytes(oRaport.SignPdf)))
                                File.Delete(oRaport.SignPdf);
                        }
                    }
                }
                else if (cert != null)
                {

                    PDFSigner oSign;
                    try
                    {
                        // No Chilkat certificate is passed here; the X509 certificate is given to
                        // Sign. A non-empty SignTable selects the table-driven Sign overload,
                        // otherwise default empty values are used. Any exception is logged and the
                        // SQL save is skipped.
                        oSign = new PDFSigner(cFile, oRaport.SignPdf, (Cert)null, oMeta);
                        if (!string.IsNullOrEmpty(oRaport.SignTable))
                        {
                            oSign.Sign(oRaport.SignTable, cert);
                        }
                        else
                        {
                            oSign.Sign("", "", "", false, cert);
                        }

                        if (!string.IsNullOrEmpty(oRaport.cConnect) && !string.IsNullOrEmpty(oRaport.PitId))
                        {
                            if (SaveSql(System.IO.File.ReadAllBytes(oRaport.SignPdf)))
                                File.Delete(oRaport.SignPdf);
                        }
                    }
                    catch (Exception eT)
                    {
                        Util.SaveLog("Error Sign PDF : " + eT.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Runs one parameterised statement on an already open connection; it returns false and
        /// logs the message instead of throwing.
        /// </summary>
        private bool Execute(SqlClient.SqlConnection oCon, string cSqlCmd, params SqlClient.SqlParameter[] aPars)
        {
            try
            {
                using (SqlClient.SqlCommand oCmd = new SqlClient.SqlCommand(cSqlCmd, oCon))
                {
                    oCmd.Parameters.AddRange(aPars);
                    oCmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception eT)
            {
                Util.SaveLog("Error SQL Update : " + eT.Message);
                return false;
            }
        }

        private int GetSqlInt(SqlClient.SqlConnection oCon, string cSql)
        {
            string cVal = GetSqlCmd(oCon, cSql);
            int nRet = 0;
            try
            {
                nRet = Convert.ToInt32(cVal);
            }
            catch (Exception) { }
            return nRet;
        }

        private string GetSqlCmd(SqlClient.SqlConnection oCon, string cSql, string cId = null)
        {
            string cRetVal = "";
            bool lOk = false;
            LastOk = true;
            int j = 0;
            while (lOk == false && j < 10)
            {
                try
                {
                    using (SqlClient.SqlCommand oCmd = new SqlClient.SqlCommand(cSql, oCon))
                    {
                        if (cId != null)
                            oCmd.Parameters.AddWithValue("@id", cId);
                        using (SqlClient.SqlDataReader odr = oCmd.ExecuteReader())
                        {
                            if (odr.Read())
                            {
                                cRetVal = odr.GetValue(0).ToString();
                            }
                            odr.Close();
                        }
                        lOk = true;
                    }
                }
                catch (Exception eL)
                {
                    LastOk = false;
                    cMsg = eL.Message;
                    if (++j < 10)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            return cRetVal;
        }

        /// <summary>
        /// Prefixes the serial number with "(USB)"; any exception from the certificate yields "".
        /// </summary>
        private string GetSerialNum(Chilkat.Cert cert)
        {
            string cRetVal = "";
            try
            {
                cRetVal = "(USB)" + cert.SerialNumber;
            }
            catch
            {
                cRetVal = "";
            }
            return cRetVal;
        }

        /// <summary>
        /// Builds a log line from the subject, serial and validity dates in yyyy-MM-dd form. Any
        /// exception while reading them returns a fixed error text instead.
        /// </summary>
        private string CertName(Chilkat.Cert cert)
        {
            string cRetVal = "";
            string cForm = "yyyy-MM-dd";
            try
            {
                cRetVal = cert.SubjectDN + " serial=" + cert.SerialNumber + ", valid:" + cert.GetValidFromDt().GetAsDateTime(true).ToString(cForm) + " - " + cert.GetValidToDt().GetAsDateTime(true).ToString(cForm);
                cRetVal = cRetVal + " (SmartCard USB)";
            }
            catch
            {
                cRetVal = "Nieprawidłowe dane certyfikatu !";
            }
            return cRetVal;
        }


        /// <summary>
        /// Stores the signed PDF bytes with the job's identifiers and returns true only if the
        /// database writes succeeded. Every exception is logged and turned into false, so callers
        /// delete the local file only on success.
        /// </summary>
        private bool SaveSql(byte[] Content)
        {
            bool lOk = false;
            try
            {
                using (SqlClient.SqlConnection oCon = new SqlClient.SqlConnection(oRaport.cConnect))
                {
                    oCon.Open();
                    // When the XML names a target table, the file goes there in a single insert;
                    // otherwise the eVatFile and eVat pair is used.
                    if (!string.IsNullOrEmpty(oRaport.PitTable))
                    {
                        using (SqlClient.SqlCommand oCmd = oCon.CreateCommand())
                        {
                            string cF = oRaport.SignPdf;
                            string cSql = "INSERT INTO " + oRaport.PitTable + " (Num_Ewid,Typ,Okres,FileName,Message,pUser,pData,prData,pCzas,FileBody) VALUES ";
                            cSql += "(@id,@typ,@okres,@file,'',@user,GETDATE(),GETDATE()," +
                                "@czas,@bodydok)";
                            oCmd.CommandText = cSql;
                            // Concatenating with "" turns null values into empty strings, so no
                            // parameter is ever passed as a null value.
                            oCmd.Parameters.AddWithValue("@id", "" + oRaport.PitId);
                            oCmd.Parameters.AddWithValue("@typ", "" + oRaport.PitTyp);
                            oCmd.Parameters.AddWithValue("@okres", "" + oRaport.PitOkres);
                            oCmd.Parameters.AddWithValue("@file", "" + cF);
                            oCmd.Parameters.AddWithValue("@user", "" + oRaport.cUser);
                            oCmd.Parameters.AddWithValue("@czas", "" + oRaport.pTime);
                            // The file body is bound as binary so the byte array reaches the table
                            // unchanged.
                            System.Data.IDataParameter parB = oCmd.CreateParameter();
                            parB.ParameterName = "@bodydok";
                            parB.DbType = System.Data.DbType.Binary;
                            parB.Value = Content;
                            oCmd.Parameters.Add(parB);
                            try
                            {
                                oCmd.ExecuteNonQuery();
                                lOk = true;
                            }
                            catch (Exception eT)
                            {
                                Util.SaveLog("Error SQL Save : " + eT.Message);
                            }
                        }
                    }
                    else
                    {
                        // Next line number for this Id: MAX returns NULL when no rows exist, which
                        // reads back as "", so the first file gets "1"; existing numbers 1 and 2
                        // give "3".
                        string cLp = GetSqlCmd(oCon, "SELECT MAX(Lp)+1 FROM eVatFile (NOLOCK) WHERE Id=@id", "" + oRaport.PitId);
                        cLp = cLp == "" ? "1" : cLp;
                        string cEvat = "UPDATE eVat SET DokPdf=1,PdfId=@lp WHERE Id=@id";
                        using (SqlClient.SqlCommand oCmd = oCon.CreateCommand())
                        {
                            string cF = oRaport.SignPdf;
                            string cSql = "INSERT INTO eVatFile(Id,Lp,Typ,FileName,Message,pUser,pData,prData,pCzas,FileBody) VALUES ";
                            cSql += "(@id,@lp,'Pit',@file,'',@user,GETDATE(),GETDATE()," +
                                "@czas,@bodydok)";
                            oCmd.CommandText = cSql;
                            oCmd.Parameters.AddWithValue("@id", "" + oRaport.PitId);
                            oCmd.Parameters.AddWithValue("@lp", cLp);
                            oCmd.Parameters.AddWithValue("@file", "" + cF);
                            oCmd.Parameters.AddWithValue("@user", "" + oRaport.cUser);
                            oCmd.Parameters.AddWithValue("@czas", "" + oRaport.pTime);
                            System.Data.IDataParameter parB = oCmd.CreateParameter();
                            parB.ParameterName = "@bodydok";
                            parB.DbType = System.Data.DbType.Binary;
                            parB.Value = Content;
                            oCmd.Parameters.Add(parB);
                            try
                            {
                                oCmd.ExecuteNonQuery();
                                // lOk becomes true only when both the eVatFile insert and the eVat
                                // update succeed.
                                lOk = Execute(oCon, cEvat, new SqlClient.SqlParameter("@lp", cLp), new SqlClient.SqlParameter("@id", "" + oRaport.PitId));
                            }
                            catch (Exception eT)
                            {
                                Util.SaveLog("Error SQL Save : " + eT.Message);
                            }
                        }
                    }
                    oCon.Close();
                }
            }
            catch (Exception eT)
            {
                Util.SaveLog("Error SQL Save : " + eT.Message);
            }
            return lOk;
        }
    }
}
