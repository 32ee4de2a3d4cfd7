/*
 * Sends two transfer orders to a bank server started on a free port for each test, over TLS with
 * the client certificate, then fetches a statement as XML and as PDF. The SQL server from the Baza
 * fixture records the send. The program's config file is rewritten to point PkoUrl at the local
 * server and is restored in Dispose. A transfer with a malformed creditor account must be refused
 * by the schema check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Security.Tests
{
	/// <summary>The bank through its stand-in (stubs/PekaoBank, TLS with the client certificate) and the SQL stand-in.</summary>
	public class XadesXmlPkoTests : IDisposable, IClassFixture<XadesXmlVatTests.Baza>
	{
		private const string cRachunek = "PL61109010140000071219812874";
		private readonly Process oBank;
		private readonly SqlSerwer oSql;
		private readonly string cKonfig = Path.Combine(XadesXmlTests.cKat, "XadesXml.exe.config");
		private readonly string cKonfigByl;

		public XadesXmlPkoTests(XadesXmlVatTests.Baza oBaza)
		{
			oSql = oBaza;
			int nPort = Pomoc.Port();
			oBank = Pomoc.Start("stubs/PekaoBank", "PekaoBank.exe", nPort.ToString());
			oBank.StandardOutput.ReadLine();
			cKonfigByl = File.ReadAllText(cKonfig);
			// Only the value of the PkoUrl setting is replaced, pointing it at the local port with
			// the path the program calls.
			File.WriteAllText(cKonfig, Regex.Replace(cKonfigByl, "key=\"PkoUrl\" value=\"[^\"]*\"", "key=\"PkoUrl\" value=\"https://localhost:" + nPort + "/pekao-ccs/ccs00101\""));
		}

		public void Dispose()
		{
			// Restores the config text saved in the constructor before the server is stopped.
			File.WriteAllText(cKonfig, cKonfigByl);
			oBank.Kill();
			oBank.Dispose();
		}

		/// <summary>An order file with two transfers (Id 1 and 2) to the account given.</summary>
		private string Zlecenie(string cDir, string cRachunekOdbiorcy)
		{
			// A template with {0} for the transfer number, used in the Id, message id, end-to-end
			// id, invoice title and the amount 12{0}.45. Transfer 1 is therefore 121.45 and
			// transfer 2 is 122.45.
			string cPrzelew = "<Przelew Id=\"{0}\"><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.03\"><CstmrCdtTrfInitn>" +
				"<GrpHdr><MsgId>M{0}</MsgId><CreDtTm>2026-12-14T10:00:00</CreDtTm></GrpHdr><PmtInf><DbtrAcct>" + cRachunek + "</DbtrAcct><ReqdExctnDt>2026-12-14</ReqdExctnDt><CdtTrfTxInf><EndToEndId>E2E-{0}</EndToEndId>" +
				"<InstdAmt Ccy=\"PLN\">12{0}.45</InstdAmt><Cdtr>Jan Kowalski</Cdtr><CdtrAcct>" + cRachunekOdbiorcy + "</CdtrAcct><Ustrd>FV/{0}/2026</Ustrd></CdtTrfTxInf></PmtInf></CstmrCdtTrfInitn></Document></soapenv:Body></soapenv:Envelope></Przelew>";
			// The GUID G7 and the Base64 connection string go with both transfers. Response and
			// error files are later named from the GUID followed by the transfer Id, as in
			// Reponse_G71.Xml.
			File.WriteAllText(cDir + "przelew.xml", "<Pko><Sign>TAK</Sign><AppDir>" + cDir + "</AppDir><GUID>G7</GUID><Connect64>" + Convert.ToBase64String(Encoding.ASCII.GetBytes(oSql.cConnect)) + "</Connect64>" +
				string.Format(cPrzelew, 1) + string.Format(cPrzelew, 2) + "</Pko>");
			return cDir + "przelew.xml";
		}

		/// <summary>
		/// Writes a statement request for the debtor account, with cFormat choosing XML or PDF
		/// output.
		/// </summary>
		private static string Zapytanie(string cDir, string cFormat)
		{
			File.WriteAllText(cDir + "wyciag.xml", "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><urn:GetStatement xmlns:urn=\"urn:ca:std:ccs:pekao:tech:wsdl:ws.001.01\">" +
				"<urn1:Document xmlns:urn1=\"urn:ca:std:ccs:tech:xsd:cmrq.002.001.02\"><urn1:GetStmt><urn1:MsgId><urn1:Id>GS1</urn1:Id></urn1:MsgId><urn1:StmtQryDef><urn1:StmtCrit><urn1:NewCrit><urn1:SchCrit><urn1:AcctId><urn1:EQ><urn1:IBAN>" +
				cRachunek + "</urn1:IBAN></urn1:EQ></urn1:AcctId><urn1:StmtValDt><urn1:DtSch><urn1:Year>2026</urn1:Year><urn1:Month>12</urn1:Month></urn1:DtSch></urn1:StmtValDt><urn1:StmtFrmt>" + cFormat +
				"</urn1:StmtFrmt></urn1:SchCrit></urn1:NewCrit></urn1:StmtCrit></urn1:StmtQryDef></urn1:GetStmt></urn1:Document></urn:GetStatement></soapenv:Body></soapenv:Envelope>");
			return cDir + "wyciag.xml";
		}

		[Fact]
		public void SendPkoIGetPko()
		{
			string cDir = XadesXmlTests.Katalog();
			Assert.Equal(0, XadesXmlTests.Okno(() => true, "SendPko", Zlecenie(cDir, "PL27114020040000300201355387")));
			// Each transfer's response file must hold a bank id followed by status ACCP. A regex
			// that does not match yields an empty string, which the next assertion rejects.
			string[] aBankId = Array.ConvertAll(new[] { 1, 2 }, i => Regex.Match(File.ReadAllText(cDir + "Reponse_G7" + i + ".Xml"), "<BankId>(\\w+)</BankId><Sts>ACCP</Sts>").Groups[1].Value);
			Assert.DoesNotContain("", aBankId);
			// The database row keyed by the GUID must store the order's AppDir.
			Assert.Equal(cDir, oSql.Wartosc("SELECT AppDir FROM PkoWysylka WHERE GUID='G7'"));

			Assert.Equal(0, XadesXmlTests.Okno(() => true, "GetPko", Zapytanie(cDir, "XML"), cDir + "wynik.xml"));
			// The statement comes back Base64 encoded inside the RptFile element and is decoded as
			// UTF-8.
			string cWyciag = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(File.ReadAllText(cDir + "wynik.xml"), "RptFile>([^<]+)<").Groups[1].Value));
			// The second transfer must appear as an outgoing operation of -122.45 under its bank
			// id.
			Assert.Contains("<Operacja Id=\"" + aBankId[1] + "\" Data=\"2026-12-14\" Kwota=\"-122.45\"", cWyciag);

			// asked for a PDF: saved beside the program and handed to the desktop's opener
			string cPdf = Path.Combine(XadesXmlTests.cKat, "Wyciag_" + cRachunek + "_2026_12.pdf");
			// The PDF is deleted first, so pdftotext reads only the file written by this run.
			File.Delete(cPdf);
			int nLog = XadesXmlTests.Log().Length;
			Assert.Equal(0, XadesXmlTests.Okno(() => true, "GetPko", Zapytanie(cDir, "PDF"), cDir + "wynik.xml"));
			Assert.DoesNotContain("Błąd", XadesXmlTests.Log().Substring(nLog));
			// Given - as the output, pdftotext prints the text to standard output, where both
			// transfers must be listed with their amounts.
			Process oTekst = Process.Start(new ProcessStartInfo("pdftotext", cPdf + " -") { UseShellExecute = false, RedirectStandardOutput = true });
			string cTekst = oTekst.StandardOutput.ReadToEnd();
			Assert.Contains(aBankId[0] + " -121.45 PLN", cTekst);
			Assert.Contains(aBankId[1] + " -122.45 PLN", cTekst);
		}

		[Fact]
		public void PrzelewNiezgodnyZeSchematemOdrzucony()
		{
			string cDir = XadesXmlTests.Katalog();
			int nLog = XadesXmlTests.Log().Length;
			// The shortened creditor account fails the schema. The wait ends once the log gains a
			// "Linia : " entry.
			XadesXmlTests.OknoBledu(() => XadesXmlTests.Log().Substring(nLog).Contains("Linia : "), "SendPko", Zlecenie(cDir, "PL271140"));
			// The refusal is written to the error file for transfer 1, and no response file is
			// created for it.
			Assert.Contains("Polecenie niezgodne ze schematem", File.ReadAllText(cDir + "Error_G71.Xml"));
			Assert.Contains("Error Code : InternalServerError", XadesXmlTests.Log().Substring(nLog));
			Assert.False(File.Exists(cDir + "Reponse_G71.Xml"));
		}
	}
}
