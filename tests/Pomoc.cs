/*
 * Reflection and process helpers that the test classes share. They read private fields and call
 * private methods of the windows under test, start the product's programs under mono from their
 * build folders, make temporary files, find free loopback ports, and catch windows that open
 * during an action. SqlSerwer starts the SQL server program from stubs/SqlSerwer on a free port
 * with a given schema and waits until it accepts connections. Tests pass its connection string to
 * the programs and read results back with Wartosc.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests
{
	static class Pomoc
	{
		/// <summary>
		/// Looks up an instance field, public or not, on the object's runtime type. GetField
		/// returns null for an unknown name, and the GetValue call then throws.
		/// </summary>
		public static T Pole<T>(object o, string cNazwa)
		{
			return (T)o.GetType().GetField(cNazwa, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		/// <summary>
		/// Invokes an instance method by name with the given arguments. An overloaded name makes
		/// GetMethod throw AmbiguousMatchException.
		/// </summary>
		public static object Wywolaj(object o, string cNazwa, params object[] aArg)
		{
			return o.GetType().GetMethod(cNazwa, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, aArg);
		}

		public static string Katalog(string cProgram)
		{
			// Resolves the program three folders above the test binaries' base directory. A plain
			// program name gets src/bin/Release, while a path with a slash, such as stubs/Bramka,
			// gets bin/Release directly.
			string cZrodla = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", cProgram);
			return Path.GetFullPath(Path.Combine(cZrodla, cProgram.Contains("/") ? "" : "src", "bin", "Release"));
		}

		/// <summary>Runs a program of the product under mono in its own folder; returns its exit code.</summary>
		public static Process Start(string cProgram, string cExe, params string[] aArg)
		{
			// Each argument is wrapped in double quotes so that a path with spaces stays one
			// argument.
			ProcessStartInfo oInfo = new ProcessStartInfo("mono", cExe + " " + string.Join(" ", aArg.Select(a => "\"" + a + "\"")));
			oInfo.WorkingDirectory = Katalog(cProgram);
			oInfo.UseShellExecute = false;
			oInfo.RedirectStandardOutput = true;
			oInfo.RedirectStandardError = true;
			// MONO_IOMAP=all lets mono match file paths regardless of case and with backslashes as
			// separators.
			oInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(oInfo);
		}

		public static int Uruchom(string cProgram, string cExe, params string[] aArg)
		{
			using (Process oProc = Start(cProgram, cExe, aArg))
			{
				// A run longer than 90 s is killed, and the second wait lets ExitCode be read
				// afterwards.
				if (!oProc.WaitForExit(90000)) { oProc.Kill(); oProc.WaitForExit(); }
				return oProc.ExitCode;
			}
		}

		/// <summary>A small PNG file.</summary>
		public static string Png()
		{
			string cPlik = Path.GetTempFileName() + ".png";
			using (System.Drawing.Bitmap oBmp = new System.Drawing.Bitmap(8, 8))
				oBmp.Save(cPlik, System.Drawing.Imaging.ImageFormat.Png);
			return cPlik;
		}

		/// <summary>A free port on 127.0.0.1 for a stand-in server.</summary>
		public static int Port()
		{
			// Port 0 lets the system choose a free port. The listener is stopped right away and
			// only the number is returned.
			System.Net.Sockets.TcpListener oTcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			oTcp.Start();
			int nPort = ((System.Net.IPEndPoint)oTcp.LocalEndpoint).Port;
			oTcp.Stop();
			return nPort;
		}

		/// <summary>Waits until no ZaldaRex server process is left.</summary>
		public static void BezSerwera()
		{
			// Polls pgrep up to 50 times, 200 ms apart, and returns as soon as no command line
			// matches. After about 10 s it returns anyway.
			for (int i = 0; i < 50; i++)
			{
				using (Process oPgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"ZaldaRex.Exe S\"") { UseShellExecute = false, RedirectStandardOutput = true }))
				{
					if (oPgrep.StandardOutput.ReadToEnd().Trim() == "") return;
					oPgrep.WaitForExit();
				}
				System.Threading.Thread.Sleep(200);
			}
		}

		public static string Plik(string cTekst)
		{
			string cPlik = Path.GetTempFileName();
			File.WriteAllText(cPlik, cTekst);
			return cPlik;
		}

		/// <summary>Runs the action; every window that opens meanwhile is handed to oOkno (its title and the form) and closed.</summary>
		public static List<string> ZOknami(Action oAkcja, Action<Form> oOkno = null, Func<Form, bool> fZamknij = null)
		{
			List<string> aTytuly = new List<string>();
			// Forms that were open before the action are remembered and left alone. The timer
			// ticks every 200 ms on the UI thread, and it keeps ticking while the action shows a
			// modal dialog, so new forms are handled before oAkcja returns.
			List<Form> aByly = Application.OpenForms.Cast<Form>().ToList();
			Timer oTimer = new Timer { Interval = 200 };
			oTimer.Tick += (s, e) =>
			{
				// ToList takes a snapshot because Close removes forms from OpenForms during the
				// loop. fZamknij, when given, narrows which new visible forms are taken.
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !aByly.Contains(f) && (fZamknij == null || fZamknij(f))).ToList())
				{
					aTytuly.Add(f.Text);
					if (oOkno != null) oOkno(f);
					f.Close();
				}
			};
			oTimer.Start();
			// The timer is stopped in finally so that it cannot close windows after the action
			// ends, even when the action throws.
			try { oAkcja(); }
			finally { oTimer.Stop(); oTimer.Dispose(); }
			return aTytuly;
		}
	}

	/// <summary>A SQL Server stand-in (stubs/SqlSerwer) with a program's schema, for the tests that read and write SQL.</summary>
	public class SqlSerwer : IDisposable
	{
		private readonly Process oProc;
		public readonly string cConnect;

		public SqlSerwer(string cSchemat)
		{
			int nPort = Pomoc.Port();
			oProc = Pomoc.Start("stubs/SqlSerwer", "SqlSerwer.exe", nPort.ToString(), Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", cSchemat)));
			// Pooling is off, so each SqlConnection opens its own connection to this server
			// process.
			cConnect = "Server=127.0.0.1," + nPort + ";Database=Gartevik;User Id=sa;Password=test;Pooling=false";
			// Retries the connection up to 50 times, 200 ms apart, until the server answers. If it
			// never answers, the constructor still returns without error.
			for (int i = 0; i < 50; i++)
				try
				{
					using (SqlConnection oCon = new SqlConnection(cConnect)) oCon.Open();
					return;
				}
				catch (SqlException) { System.Threading.Thread.Sleep(200); }
		}

		/// <summary>
		/// Runs one query on a new connection and returns the first column of the first row.
		/// </summary>
		public object Wartosc(string cSql)
		{
			using (SqlConnection oCon = new SqlConnection(cConnect))
			using (SqlCommand oCmd = new SqlCommand(cSql, oCon))
			{
				oCon.Open();
				return oCmd.ExecuteScalar();
			}
		}

		public void Dispose()
		{
			oProc.Kill();
			oProc.Dispose();
		}
	}
}
