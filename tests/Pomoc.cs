using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests
{
	static class Pomoc
	{
		public static T Pole<T>(object o, string cNazwa)
		{
			return (T)o.GetType().GetField(cNazwa, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		public static object Wywolaj(object o, string cNazwa, params object[] aArg)
		{
			return o.GetType().GetMethod(cNazwa, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, aArg);
		}

		public static string Plik(string cTekst)
		{
			string cPlik = Path.GetTempFileName();
			File.WriteAllText(cPlik, cTekst);
			return cPlik;
		}

		/// <summary>Runs the action; every modal window that opens meanwhile is handed to oOkno (its title and the form) and closed.</summary>
		public static List<string> ZOknami(Action oAkcja, Action<Form> oOkno = null)
		{
			List<string> aTytuly = new List<string>();
			Timer oTimer = new Timer { Interval = 200 };
			oTimer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
				{
					aTytuly.Add(f.Text);
					if (oOkno != null) oOkno(f);
					f.Close();
				}
			};
			oTimer.Start();
			try { oAkcja(); }
			finally { oTimer.Stop(); oTimer.Dispose(); }
			return aTytuly;
		}
	}
}
