// Stand-in for KSeF 2.0: "mono Ksef.exe PORT [data.json]" serves at http://127.0.0.1:PORT/api/v2/ its own
// token-encryption certificate, challenges with their timestamps, sign-in with a KSeF token (decrypted
// with its private key, RSA-OAEP SHA-256, and accepted when it holds a token of the data file for the NIP
// and that challenge's timestamp), the sign-in status, the token redeem and invoice metadata from the
// data file, filtered by the date range asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Zastepniki;

namespace Ksef
{
	static class Program
	{
		static AsymmetricCipherKeyPair oKlucze;
		static string cCertyfikat;
		static JObject oDane;
		static readonly Dictionary<string, DateTime> aWyzwania = new Dictionary<string, DateTime>();
		static readonly Dictionary<string, string> aSesje = new Dictionary<string, string>();   // token -> NIP
		static readonly Dictionary<string, string> aDostep = new Dictionary<string, string>();  // access token -> NIP

		static void Main(string[] args)
		{
			oDane = JObject.Parse(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ksef.json")));
			cCertyfikat = Convert.ToBase64String(Certyfikat.Nowy("CN=KSeF zastepnik - KsefTokenEncryption", 1, out oKlucze));

			SerwerJson.Sluchaj("http://127.0.0.1:" + args[0] + "/", "KSeF", Obsluz, cOpis => new { exception = new { exceptionDescription = cOpis } });
		}

		static string Token(string cRodzaj, Dictionary<string, string> aGdzie, string cNip)
		{
			string cToken = cRodzaj + "." + Guid.NewGuid().ToString("N");
			aGdzie[cToken] = cNip;
			return cToken;
		}

		static object Obsluz(HttpListenerContext oCtx, ref int nKod)
		{
			HttpListenerRequest oZap = oCtx.Request;
			string cSciezka = oZap.Url.AbsolutePath;
			string cBody = new StreamReader(oZap.InputStream).ReadToEnd();
			string cBearer = (oZap.Headers["Authorization"] ?? "").Replace("Bearer ", "");
			if (cSciezka == "/api/v2/security/public-key-certificates")
				return new[] { new { certificate = cCertyfikat, validFrom = DateTime.UtcNow.AddDays(-1), validTo = DateTime.UtcNow.AddYears(1), usage = new[] { "KsefTokenEncryption" } } };
			if (cSciezka == "/api/v2/auth/challenge")
			{
				string cWyzwanie = DateTime.UtcNow.ToString("yyyyMMdd") + "-CR-" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpper();
				DateTime dCzas = new DateTime(DateTime.UtcNow.Ticks / 10000 * 10000, DateTimeKind.Utc);
				aWyzwania[cWyzwanie] = dCzas;
				return new { challenge = cWyzwanie, timestamp = dCzas };
			}
			if (cSciezka == "/api/v2/auth/ksef-token")
			{
				JObject oInit = JObject.Parse(cBody);
				string cNip = (string)oInit["contextIdentifier"]["value"];
				DateTime dCzas;
				if (!aWyzwania.TryGetValue((string)oInit["challenge"], out dCzas))
				{
					nKod = 400;
					return new { exception = new { exceptionDescription = "Nieznane wyzwanie." } };
				}
				byte[] aSzyfr = Convert.FromBase64String((string)oInit["encryptedToken"]);
				OaepEncoding oOaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
				oOaep.Init(false, oKlucze.Private);
				string cJawny = Encoding.UTF8.GetString(oOaep.ProcessBlock(aSzyfr, 0, aSzyfr.Length));
				long nMs = new DateTimeOffset(dCzas).ToUnixTimeMilliseconds();
				bool lZnany = oDane["tokens"].Any(t => (string)t["nip"] == cNip && cJawny == ((string)t["token"]).Split('|').Last() + "|" + nMs);
				if (!lZnany)
				{
					nKod = 401;
					return new { exception = new { exceptionDescription = "Nieprawidłowy token KSeF lub znacznik czasu wyzwania." } };
				}
				return new { referenceNumber = DateTime.UtcNow.ToString("yyyyMMdd") + "-AU-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper(),
					authenticationToken = new { token = Token("auth", aSesje, cNip), validUntil = DateTime.UtcNow.AddMinutes(15) } };
			}
			// Any GET under /api/v2/auth/ lands here whatever reference number the path holds, and
			// a known authentication token gets status 200 at once, while KSeF can first report
			// the sign-in as still in progress.
			if (cSciezka.StartsWith("/api/v2/auth/") && oZap.HttpMethod == "GET")
			{
				if (!aSesje.ContainsKey(cBearer)) { nKod = 401; return new { status = new { code = 401, description = "Brak uwierzytelnienia" } }; }
				return new { startDate = DateTime.UtcNow, authenticationMethod = "Token", status = new { code = 200, description = "Uwierzytelnianie zakończone sukcesem" } };
			}
			if (cSciezka == "/api/v2/auth/token/redeem")
			{
				string cNip;
				if (!aSesje.TryGetValue(cBearer, out cNip)) { nKod = 401; return new { exception = new { exceptionDescription = "Brak uwierzytelnienia" } }; }
				aSesje.Remove(cBearer);
				// The refresh token is stored nowhere and no refresh path is served, so using it
				// gets 404 here, while KSeF issues a new access token for it.
				return new { accessToken = new { token = Token("access", aDostep, cNip), validUntil = DateTime.UtcNow.AddMinutes(15) },
					refreshToken = new { token = Guid.NewGuid().ToString("N"), validUntil = DateTime.UtcNow.AddDays(7) } };
			}
			if (cSciezka == "/api/v2/invoices/query/metadata")
			{
				string cNip;
				if (!aDostep.TryGetValue(cBearer, out cNip)) { nKod = 401; return new { exception = new { exceptionDescription = "Brak dostępu" } }; }
				JObject oZakres = (JObject)JObject.Parse(cBody)["dateRange"];
				DateTime dOd = (DateTime)oZakres["from"], dDo = (DateTime)oZakres["to"];
				var aFaktury = oDane["invoices"].Where(f => (string)f["nip"] == cNip && (DateTime)f["issueDate"] >= dOd.Date && (DateTime)f["issueDate"] <= dDo)
					.Select(f => new { ksefNumber = (string)f["ksefNumber"], invoiceNumber = (string)f["invoiceNumber"], issueDate = (DateTime)f["issueDate"],
						grossAmount = (decimal)f["grossAmount"], currency = (string)f["currency"] }).ToList();
				// All matches come back in one answer, with no paging, unlike KSeF, which splits
				// the results into pages.
				return new { hasMore = false, isTruncated = false, invoices = aFaktury };
			}
			nKod = 404;
			return new { exception = new { exceptionDescription = "Nieznana ścieżka " + cSciezka } };
		}
	}
}
