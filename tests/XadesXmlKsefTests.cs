/*
 * Runs CheckKSeF against a KSeF server started on a free loopback port for each test, with a JSON
 * data file written here. The file holds one token and three invoices: a current one for the
 * tested NIP, an old one, and one for another NIP. The tests check that a good token lists only
 * this month's invoice and that a wrong token ends in an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
	/// <summary>CheckKSeF through the KSeF stand-in (stubs/Ksef) with a data file of the test's own.</summary>
	public class XadesXmlKsefTests : IDisposable
	{
		private readonly Process oKsef;
		private readonly string cAdres;
		private const string cToken = "20251201-EC-01|nip-5260250274|tajny123";

		public XadesXmlKsefTests()
		{
			// The current month in UTC is used so that one invoice is dated in the month the
			// program lists.
			string cMiesiac = DateTime.UtcNow.ToString("yyyy-MM");
			string cDane = Pomoc.Plik("{ \"tokens\": [ { \"nip\": \"5260250274\", \"token\": \"" + cToken + "\" } ], \"invoices\": [" +
				"{ \"nip\": \"5260250274\", \"ksefNumber\": \"KSEF-BIEZACA\", \"invoiceNumber\": \"FV/1\", \"issueDate\": \"" + cMiesiac + "-01\", \"grossAmount\": 123.45, \"currency\": \"PLN\" }," +
				"{ \"nip\": \"5260250274\", \"ksefNumber\": \"KSEF-STARA\", \"invoiceNumber\": \"FV/0\", \"issueDate\": \"2020-01-05\", \"grossAmount\": 1, \"currency\": \"PLN\" }," +
				"{ \"nip\": \"7740001454\", \"ksefNumber\": \"KSEF-OBCA\", \"invoiceNumber\": \"FV/9\", \"issueDate\": \"" + cMiesiac + "-01\", \"grossAmount\": 9, \"currency\": \"PLN\" } ] }");
			int nPort = Pomoc.Port();
			oKsef = Pomoc.Start("stubs/Ksef", "Ksef.exe", nPort.ToString(), cDane);
			cAdres = "http://127.0.0.1:" + nPort;
			oKsef.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			oKsef.Kill();
			oKsef.Dispose();
		}

		private string Sprawdz(string cTokenKsef)
		{
			// The log length before the run marks where this check's output starts. The wait ends
			// on either the invoice summary or the error text, and only the appended text is
			// returned.
			int nLog = XadesXmlTests.Log().Length;
			XadesXmlTests.Okno(() => XadesXmlTests.Log().Length > nLog && (XadesXmlTests.Log().Substring(nLog).Contains("Faktury bieżącego") || XadesXmlTests.Log().Substring(nLog).Contains("Błąd KSeF")),
				"CheckKSeF", cAdres, "5260250274", cTokenKsef);
			return XadesXmlTests.Log().Substring(nLog);
		}

		[Fact]
		public void LogowanieIFakturyMiesiaca()
		{
			// A good token must authenticate with code 200 and list exactly one invoice, so the
			// other NIP's invoice is already excluded by the count.
			string cLog = Sprawdz(cToken);
			Assert.Contains("Status auth: code=200", cLog);
			Assert.Contains("Faktury bieżącego miesiąca : 1", cLog);
			Assert.Contains("KSEF-BIEZACA | FV/1", cLog);
			// The old invoice must be filtered out by its date.
			Assert.DoesNotContain("KSEF-STARA", cLog);
		}

		[Fact]
		public void ZlyTokenOdrzucony()
		{
			string cLog = Sprawdz("20251201-EC-01|nip-5260250274|zly");
			Assert.Contains("Błąd KSeF", cLog);
			Assert.DoesNotContain("Faktury bieżącego", cLog);
		}
	}
}
