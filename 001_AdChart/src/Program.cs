/*
 * Starts the chart window, passing it the first command-line argument or an empty string when none
 * is given.
 */
using System;
using System.Windows.Forms;

namespace AdChart
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Wykres(args.Length > 0 ? args[0] : ""));
		}
	}
}
