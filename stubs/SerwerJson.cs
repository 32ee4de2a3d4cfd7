// Shared by the JSON stand-ins (stubs/EDokumenty, stubs/ESprawozdania, stubs/Ksef): serves cAdres one request at a time,
// sends the handler's answer as JSON (a string as it is, null as no body) and an exception as the service's own error, 400.
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Zastepniki
{
	delegate object Obsluga(HttpListenerContext oCtx, ref int nKod);

	static class SerwerJson
	{
		public static void Sluchaj(string cAdres, string cNazwa, Obsluga fObsluz, Func<string, object> fBlad)
		{
			HttpListener oSerwer = new HttpListener();
			oSerwer.Prefixes.Add(cAdres);
			oSerwer.Start();
			Console.WriteLine(cNazwa + ": " + cAdres);
			while (true)
			{
				HttpListenerContext oCtx = oSerwer.GetContext();
				int nKod = 200;
				object oOdp;
				try
				{
					oOdp = fObsluz(oCtx, ref nKod);
				}
				catch (Exception e)
				{
					nKod = 400;
					oOdp = fBlad(e.Message);
				}
				oCtx.Response.StatusCode = nKod;
				if (oOdp != null)
				{
					byte[] aOdp = Encoding.UTF8.GetBytes(oOdp as string ?? JsonConvert.SerializeObject(oOdp));
					oCtx.Response.ContentType = "application/json";
					oCtx.Response.OutputStream.Write(aOdp, 0, aOdp.Length);
				}
				oCtx.Response.Close();
			}
		}
	}
}
