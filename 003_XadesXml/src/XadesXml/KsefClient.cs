/*
 * Gets a KSeF 2.0 access token from a KSeF token and a NIP, then uses that token to query invoice
 * metadata. GetAccessTokenWithKsefTokenAsync drives the whole flow: it loads and caches the
 * public-key certificate, fetches a challenge, and encrypts the normalised token together with the
 * challenge timestamp using RSA-OAEP with SHA-256. It then posts the init request, polls the
 * authentication status and redeems the temporary authentication token for an access token. The
 * cached certificate in _mfPublicCert is the only mutable state kept between calls, so
 * BuildEncryptedToken needs EnsureMfCertLoadedAsync to have run first. The DTO classes at the end
 * map the JSON bodies of these endpoints through JsonProperty attributes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
#region Using directives

using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Data;
using System.Windows;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Security.Cryptography.Xml;
using System.Xml.Xsl;
using Ionic.Zip;
#endregion

namespace XadesXml
{
    /// <summary>
    /// Klient KSeF 2.0 dla autoryzacji tokenem.
    /// - ładuje certyfikat KSeF (KsefTokenEncryption) z /api/v2/security/public-key-certificates
    /// - inicjalizuje sesję /api/v2/auth/ksef-token
    /// - sprawdza status /api/v2/auth/{referenceNumber}
    /// - wymienia authenticationToken na accessToken (JWT) przez /api/v2/auth/token/redeem
    /// </summary>
    public class KsefClient : IDisposable
    {
        /// <summary>
        /// Used for every request; each call passes a relative path, which resolves against the
        /// client's BaseAddress.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// True only when this instance created _http itself, so Dispose leaves a caller-supplied
        /// HttpClient alone.
        /// </summary>
        private readonly bool _disposeHttp;
        /// <summary>
        /// Holds the certificate whose public key encrypts the KSeF token. It is null until
        /// EnsureMfCertLoadedAsync first fetches it, and is then reused for the lifetime of the
        /// instance.
        /// </summary>
        private X509Certificate2 _mfPublicCert;

        /// <summary>
        /// Bazowy adres środowiska DEMO.
        /// </summary>
        public const string DefaultDemoBaseUrl = "https://ksef-demo.mf.gov.pl";


        /// <summary>
        /// Runs once before the class is first used. It ORs TLS 1.2 into the process-wide
        /// ServicePointManager setting, so protocols that are already enabled stay enabled.
        /// </summary>
        static KsefClient()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;    // dla .NET 4.6/4.7
        }

        /// <summary>
        /// Creates an HttpClient that this instance owns; baseUrl must be an absolute URI or the
        /// Uri constructor throws.
        /// </summary>
        public KsefClient(string baseUrl = DefaultDemoBaseUrl)
        {
            _http = new HttpClient { BaseAddress = new Uri(baseUrl) };
            _disposeHttp = true;
        }

        /// <summary>
        /// Konstruktor pozwalający podać istniejącą instancję HttpClient.
        /// Upewnij się, że HttpClient.BaseAddress jest ustawiony na bazowy adres KSeF.
        /// </summary>
        public KsefClient(HttpClient httpClient)
        {
            // Both checks run before anything is stored, because every request in this class uses
            // a relative path that needs BaseAddress to resolve.
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            if (httpClient.BaseAddress == null)
                throw new ArgumentException("HttpClient.BaseAddress musi być ustawiony na adres API KSeF.",
                                            nameof(httpClient));

            // The caller keeps ownership of the client, so Dispose will not dispose it.
            _http = httpClient;
            _disposeHttp = false;
        }

        /// <summary>
        /// Wersja bez kwalifikowanego podpisu – korzysta z tokenu KSeF i certyfikatu MF.
        /// Zwraca accessToken (JWT) do dalszych operacji na API.
        /// </summary>
        public async Task<string> GetAccessTokenWithKsefTokenAsync(
            string ksefToken,
            string nip)
        {
            // Whitespace-only values are rejected as well as null and empty ones, before any
            // network call is made.
            if (string.IsNullOrWhiteSpace(ksefToken))
                throw new ArgumentException("Token KSeF nie może być pusty.", nameof(ksefToken));

            if (string.IsNullOrWhiteSpace(nip))
                throw new ArgumentException("NIP nie może być pusty.", nameof(nip));

            // 0. Załaduj certyfikat MF, jeśli jeszcze nie jest załadowany
            await EnsureMfCertLoadedAsync().ConfigureAwait(false);

            // 1. POST /api/v2/auth/challenge
            // Zwraca: challenge (wyzwanie) + timestamp
            ChallengeResponse challengeResult = await GetChallengeAsync().ConfigureAwait(false);

            // 2.1. Zaszyfrowanie tokenu (RSA-OAEP SHA-256 + base64)
            string encryptedToken = BuildEncryptedToken(ksefToken, challengeResult.Timestamp);

            // 3. POST /api/v2/auth/ksef-token – inicjalizacja uwierzytelnienia tokenem KSeF
            var initRequest = new InitTokenAuthenticationRequest
            {
                Challenge = challengeResult.Challenge,
                ContextIdentifier = new ContextIdentifier
                {
                    Type = "Nip",
                    Value = nip
                },
                EncryptedToken = encryptedToken
            };

            Soap.AddTxt($"Challenge: {challengeResult.Challenge}");

            // The JsonProperty names produce a body shaped like
            // {"challenge":..,"contextIdentifier":{"type":"Nip","value":..},"encryptedToken":..}.
            var ksefTokenContent = new StringContent(
                JsonConvert.SerializeObject(initRequest),
                Encoding.UTF8,
                "application/json");

            // This await and the read below have no ConfigureAwait(false), so they resume on the
            // captured synchronization context if one exists.
            HttpResponseMessage initResponse = await _http.PostAsync("/api/v2/auth/ksef-token", ksefTokenContent);
            var initContent = await initResponse.Content.ReadAsStringAsync();

            // The body is read before the status check so that it can be both logged and included
            // in the exception message.
            if (!initResponse.IsSuccessStatusCode)
            {
                Soap.AddTxt($"Błąd /auth/ksef-token: {(int)initResponse.StatusCode} {initResponse.ReasonPhrase}");
                Soap.AddTxt($"Treść odpowiedzi: {initContent}");
                throw new Exception($"Błąd /auth/ksef-token: {initContent}");
            }

            var initResult = JsonConvert.DeserializeObject<TokenAuthenticationInitResponse>(initContent);

            // The step cannot continue without AuthenticationToken, because its Token is the
            // bearer credential for status polling and for redeem.
            if (initResult == null || initResult.AuthenticationToken == null)
                throw new InvalidOperationException("Nieprawidłowa odpowiedź z /auth/ksef-token.");

            // Z response używamy:
            // - referenceNumber
            // - authenticationToken.token  → jako Authorization: Bearer w dalszych krokach
            string referenceNumber = initResult.ReferenceNumber;
            string authenticationToken = initResult.AuthenticationToken.Token;

            Soap.AddTxt($"Referencja: {referenceNumber}");
            // Only a placeholder is written here; the token value itself is not logged.
            Soap.AddTxt("authenticationToken: ***");
            Soap.AddTxt($"valid: {initResult.AuthenticationToken.ValidUntil}");

            // At this point EnsureMfCertLoadedAsync has already run, so this reports the state of
            // the cached certificate.
            if (_mfPublicCert == null)
                Soap.AddTxt("Certyfikat MF nie został załadowany.");
            else
                Soap.AddTxt("Certyfikat MF OK");

            // 4. GET /api/v2/auth/{referenceNumber} – sprawdzenie statusu sesji uwierzytelnienia
            bool bRedeem = true;
            // Holds the last polled status. It can still be null after the loop if the status body
            // deserialises to null.
            AuthStatusResponse authStatus = null;

            // Polls at most 10 times, with a 500 ms pause after each code-100 reply, which gives
            // about 5 s of waiting in total. If the code is still 100 after the last poll,
            // execution continues with that status.
            for (int i = 0; i < 10; i++)
            {
                authStatus = await GetAuthenticationStatusAsync(referenceNumber, authenticationToken)
                    .ConfigureAwait(false);

                // The null-conditional operators let a reply without a status still be logged
                // before the break below.
                Soap.AddTxt($"Status auth: code={authStatus?.Status?.Code}, desc={authStatus?.Status?.Description}");

                // 200 = gotowe, 100 = wciąż uwierzytelniaj, reszta = błędy
                if (authStatus?.Status == null || authStatus.Status.Code != 100)
                    break;

                await Task.Delay(500).ConfigureAwait(false); // mała pauza
            }

            // Only a missing status throws here; the status code is logged but not checked before
            // the redeem step.
            if (authStatus == null || authStatus.Status == null)
                throw new Exception("Brak statusu uwierzytelniania z /auth/{referenceNumber}.");

            Soap.AddTxt($"Auth status: {authStatus.Status.Code} {authStatus.Status.Description}");

            if (bRedeem)
            {
                // 6. POST /api/v2/auth/token/redeem – wymiana authenticationToken na accessToken
                using (var redeemRequest = new HttpRequestMessage(HttpMethod.Post, "/api/v2/auth/token/redeem"))
                {
                    // Redeem authenticates with the temporary authentication token from the init
                    // response, not with the raw KSeF token.
                    redeemRequest.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", authenticationToken);

                    var redeemResponse = await _http.SendAsync(redeemRequest);
                    var redeemContent = await redeemResponse.Content.ReadAsStringAsync();

                    if (!redeemResponse.IsSuccessStatusCode)
                    {
                        Soap.AddTxt("Błąd /auth/token/redeem:");
                        Soap.AddTxt($"Status: {(int)redeemResponse.StatusCode} {redeemResponse.ReasonPhrase}");
                        Soap.AddTxt($"Treść odpowiedzi: {redeemContent}");

                        throw new Exception($"Redeem failed: {redeemContent}");
                    }

                    // A null result or a missing AccessToken is rejected, so the return below only
                    // reads Token from an object that exists.
                    var accessResult = JsonConvert.DeserializeObject<TokensRedeemResponse>(redeemContent);

                    if (accessResult == null || accessResult.AccessToken == null)
                        throw new InvalidOperationException("Nieprawidłowa odpowiedź z /auth/token/redeem.");

                    Soap.AddTxt("AccessToken: ***");

                    // W KolejnychRequestach używaj:
                    // Authorization: Bearer accessTokenToken
                    return accessResult.AccessToken.Token;
                }
            }
            else
            {
                // jawnie zwracamy authenticationToken, bo tylko on występuje w response
                return initResult.AuthenticationToken.Token;
            }
        }

        /// <summary>
        /// Pobiera status sesji uwierzytelnienia (GET /api/v2/auth/{referenceNumber}).
        /// To tylko odczyt statusu, bez zmiany tokena.
        /// </summary>
        public async Task<AuthStatusResponse> GetAuthenticationStatusAsync(
            string referenceNumber,
            string authenticationToken)
        {
            // Both arguments are validated before any request is built; whitespace-only strings
            // throw too.
            if (string.IsNullOrWhiteSpace(referenceNumber))
                throw new ArgumentException("referenceNumber nie może być pusty.", nameof(referenceNumber));
            if (string.IsNullOrWhiteSpace(authenticationToken))
                throw new ArgumentException("authenticationToken nie może być pusty.", nameof(authenticationToken));

            // EscapeDataString percent-encodes the reference, so characters such as '/' or '?'
            // stay inside a single path segment.
            var uri = $"/api/v2/auth/{Uri.EscapeDataString(referenceNumber)}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // The header is set per request rather than on DefaultRequestHeaders, so the
                // shared HttpClient keeps no token between calls.
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", authenticationToken);

                var response = await _http.SendAsync(request).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A non-success status throws with the response body; the status code itself is
                // not part of the message.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Błąd /auth/{{referenceNumber}}: {content}");

                // Returns null if the body is the JSON literal null; the polling loop in
                // GetAccessTokenWithKsefTokenAsync handles that through its null checks.
                return JsonConvert.DeserializeObject<AuthStatusResponse>(content);
            }
        }

        /// <summary>
        /// Returns the certificate's RSA public key from GetRSAPublicKey and throws when there is
        /// none; the caller owns the returned key and disposes it.
        /// </summary>
        private RSA ConvertToCngRsa(X509Certificate2 cert)
        {
            RSA rsaPublicOnly = cert.GetRSAPublicKey();
            if (rsaPublicOnly == null)
                throw new Exception("Certyfikat MF nie zawiera klucza RSA.");
            return rsaPublicOnly;
        }
        /// <summary>
        /// Lista faktur z KSeF 2.0 (metadane).
        /// </summary>
        /// <param name="accessToken">Sygnet dostępowy pozyskany w procesie uwierzytelnienia.</param>
        /// <param name="fromUtc">Początek zakresu czasu.</param>
        /// <param name="toUtc">Koniec zakresu czasu.</param>
        public async Task<QueryInvoicesMetadataResponse> GetInvoicesMetadataAsync(
        string accessToken,
        DateTime fromUtc,
        DateTime toUtc)
        {
            // An equal fromUtc and toUtc is accepted; only a reversed range throws. The
            // DateTimeKind of the values is not checked.
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new ArgumentException("Access token nie może być pusty.", nameof(accessToken));
            if (fromUtc > toUtc)
                throw new ArgumentException("'fromUtc' nie może być później niż 'toUtc'.");

            var bodyObj = new InvoiceMetadataQueryRequest
            {
                SubjectType = "Subject1", // faktury, w których podmiot jest sprzedawcą
                DateRange = new InvoiceDateRange
                {
                    DateType = "PermanentStorage",
                    From = fromUtc,        // UTC
                    To = toUtc
                }
            };

            // By default Newtonsoft writes each DateTime according to its Kind, so a Utc value is
            // serialised as ISO 8601 with a trailing Z.
            var json = JsonConvert.SerializeObject(bodyObj);
            // Paging is fixed: offset 0, page size 50, ascending order. The method makes exactly
            // one request.
            var uri = "/api/v2/invoices/query/metadata?sortOrder=Asc&pageOffset=0&pageSize=50";

            using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                httpRequest.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _http.SendAsync(httpRequest).ConfigureAwait(false);
                // Unlike the authentication calls, a failure here throws HttpRequestException
                // without the response body.
                response.EnsureSuccessStatusCode();

                var respJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                var result = JsonConvert.DeserializeObject<QueryInvoicesMetadataResponse>(respJson);
                // A null deserialisation becomes an empty response whose Invoices list comes from
                // the property initializer.
                return result ?? new QueryInvoicesMetadataResponse();
            }
        }


        /// <summary>
        /// Loads the certificate lazily: only the first call on an instance fetches it, and later
        /// calls return at once.
        /// </summary>
        private async Task EnsureMfCertLoadedAsync()
        {
            if (_mfPublicCert != null)
                return;

            var cert = await GetMfPublicCertificateAsync().ConfigureAwait(false);
            _mfPublicCert = cert;   // tu *nie* używamy Soap.AddTxt
        }
        /// <summary>
        /// Pobiera z KSeF listę certyfikatów klucza publicznego.
        /// Wybiera ten z usage = "KsefTokenEncryption".
        /// </summary>
        private async Task<X509Certificate2> GetMfPublicCertificateAsync()
        {
            // This GET carries no Authorization header; the certificate list is requested before
            // any token exists.
            var resp = await _http.GetAsync("/api/v2/security/public-key-certificates")
                                  .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // to jest LISTA certyfikatów, nie pojedynczy obiekt
            var certs = JsonConvert.DeserializeObject<System.Collections.Generic.List<PublicKeyCertificate>>(json);

            // An empty list throws, so the selection below always has at least one element to
            // choose from.
            if (certs == null || certs.Count == 0)
                throw new InvalidOperationException("Brak certyfikatów w odpowiedzi KSeF (/security/public-key-certificates).");

            // wybierz certyfikat przeznaczony do szyfrowania tokenu KSeF
            var mfCert = certs.FirstOrDefault(c =>
                     c.Usage != null && c.Usage.Contains("KsefTokenEncryption"))
                 ?? certs.First();

            // If no entry lists KsefTokenEncryption in Usage, the first certificate is used
            // instead. Its Certificate field is base64 DER; a null or malformed value makes
            // Convert.FromBase64String throw.
            var certBytes = Convert.FromBase64String(mfCert.Certificate);
            return new X509Certificate2(certBytes);
        }

        private async Task<ChallengeResponse> GetChallengeAsync()
        {
            // Posts with no body. The returned challenge string goes into the init request, and
            // its timestamp goes into the encrypted token.
            var resp = await _http.PostAsync("/api/v2/auth/challenge", null)
                                  .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Timestamp is read as a DateTime. Its Kind after parsing decides how
            // BuildEncryptedToken converts it to Unix milliseconds.
            var result = JsonConvert.DeserializeObject<ChallengeResponse>(json);
            if (result == null)
                throw new InvalidOperationException("Nieprawidłowa odpowiedź z /auth/challenge.");
            return result;
        }

        /// <summary>
        /// Tworzy zaszyfrowany token KSeF wg schematu RSA-OAEP-SHA256.
        /// </summary>
        private string OldEncryptKsefToken(string ksefToken, DateTime challengeTimestampUtc)
        {
            if (_mfPublicCert == null)
                throw new InvalidOperationException("Certyfikat MF nie został załadowany.");

            // KSeF używa timestampu zwróconego przez /auth/challenge,
            // zakodowanego jako milisekundy od 1970-01-01T00:00:00Z (Unix ms)
            DateTime ts = DateTime.SpecifyKind(challengeTimestampUtc, DateTimeKind.Utc);
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long tsUnixMs = (long)(ts - unixEpoch).TotalMilliseconds;

            string plain = $"{ksefToken}|{tsUnixMs}";
            byte[] plainBytes = Encoding.UTF8.GetBytes(plain);

            using (RSA rsa = ConvertToCngRsa(_mfPublicCert))
            {
                byte[] cipherBytes = rsa.Encrypt(plainBytes, RSAEncryptionPadding.OaepSHA256);
                return Convert.ToBase64String(cipherBytes);
            }
        }

        /// <summary>
        /// Tworzy zaszyfrowany token KSeF wg schematu RSA-OAEP-SHA256.
        /// </summary>
        private string Old2EncryptKsefToken(string ksefToken, DateTime challengeTimestampUtc)
        {
            if (_mfPublicCert == null)
                throw new InvalidOperationException("Certyfikat MF nie został załadowany.");

            // KSeF używa timestampu zwróconego przez /auth/challenge,
            // zakodowanego jako milisekundy od 1970-01-01T00:00:00Z (Unix ms)
            DateTime ts = DateTime.SpecifyKind(challengeTimestampUtc, DateTimeKind.Utc);
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long tsUnixMs = (long)(ts - unixEpoch).TotalMilliseconds;

            string plain = $"{ksefToken}|{tsUnixMs}";
            byte[] plainBytes = Encoding.UTF8.GetBytes(plain);

            // Wyciągamy publiczny klucz RSA i używamy "normalnego" RSA.Encrypt z OAEP-SHA256
            using (RSA rsa = _mfPublicCert.GetRSAPublicKey())
            {
                byte[] cipherBytes = rsa.Encrypt(plainBytes, RSAEncryptionPadding.OaepSHA256);
                return Convert.ToBase64String(cipherBytes);
            }
        }

        /// <summary>
        /// Tworzy zaszyfrowany token KSeF wg wymagań:
        /// RSA-OAEP, SHA-256, MGF1-SHA256, brak etykiety.
        /// </summary>
        private string EncryptKsefToken(string ksefToken, DateTime challengeTimestamp)
        {
            string isoTimestamp = challengeTimestamp
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            string plain = ksefToken + "|" + isoTimestamp;

            using (RSA rsa = _mfPublicCert.GetRSAPublicKey())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plain);

                // KSeF: RSA-OAEP SHA-256 z parametrami bez etykiety
                byte[] cipherBytes = rsa.Encrypt(plainBytes, RSAEncryptionPadding.OaepSHA256);

                return Convert.ToBase64String(cipherBytes);
            }
        }
        /// <summary>
        /// Tworzy zaszyfrowany token KSeF wg wymagań:
        /// RSA-OAEP, SHA-256, MGF1-SHA256, brak etykiety.
        /// </summary>
        public string BuildEncryptedToken(string rawToken, DateTime challengeTimestampUtc)
            {
            // 1) Normalizacja: zabieram newline / spacje / „|” z prefiksu, jeśli ktoś go doklejał
            var normalized = NormalizeKsefToken(rawToken);

            // 2) Timestamp w ms unix – nie używaj ToString("o") ani .ddTHH...
            long tsUnixMs = new DateTimeOffset(challengeTimestampUtc).ToUnixTimeMilliseconds();

            // 3) Składka: token|timestamp
            string plain = $"{normalized}|{tsUnixMs}";
            // 4) Bytes – ASCII/UTF-8 bez BOM. ASCII jest ok i unika pułapek z BOM
            byte[] plainBytes = Encoding.ASCII.GetBytes(plain);
            // Example: a normalised token "ab" and a UTC timestamp 1500 ms after the Unix epoch
            // give the plain text "ab|1500", which is 7 ASCII bytes. The DateTimeOffset
            // constructor applies the local offset to a Local or Unspecified value, so the
            // timestamp should have Kind Utc.
            Soap.AddTxt($"PLAIN: ***|{tsUnixMs}");
            // 5) RSA-OAEP-SHA256
            using (RSA rsa = _mfPublicCert.GetRSAPublicKey())
            {
                // GetRSAPublicKey returns null for a non-RSA certificate; the using statement
                // accepts a null resource, so this check runs inside it. _mfPublicCert must
                // already be loaded before this method is called.
                if (rsa == null)
                    throw new InvalidOperationException("Brak klucza RSA w certyfikacie MF.");

                // KSeF: jawnie SHA-256 + MGF1-SHA256 + brak etykiety (BouncyCastle: Mono nie szyfruje OAEP-SHA256)
                var oaep = new Org.BouncyCastle.Crypto.Encodings.OaepEncoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine(),
                    new Org.BouncyCastle.Crypto.Digests.Sha256Digest(), new Org.BouncyCastle.Crypto.Digests.Sha256Digest(), null);
                // DotNetUtilities copies the modulus and exponent into a BouncyCastle key, and
                // Init(true, ...) selects encryption. The OAEP hash and MGF1 both use SHA-256, and
                // the null label is encoded as an empty one.
                oaep.Init(true, Org.BouncyCastle.Security.DotNetUtilities.GetRsaPublicKey(rsa));
                // The data is encrypted as a single block, so the plain text must fit the OAEP
                // limit: key bytes minus 2×32 minus 2, for example 256 − 64 − 2 = 190 bytes for a
                // 2048-bit key. Longer input throws.
                var cipher = oaep.ProcessBlock(plainBytes, 0, plainBytes.Length);
                // OAEP padding is randomised, so the base64 output differs on every call even for
                // identical input.
                return Convert.ToBase64String(cipher);
            }
        }
       /// <summary>
       /// Example: "  ab|cd " is trimmed to "ab|cd", the last '|' is at index 2, and "cd" is
       /// returned. For "ab|" the '|' is the last character, so the whole trimmed string is kept.
       /// </summary>
       private static string NormalizeKsefToken(string rawToken)
            {
                if (string.IsNullOrWhiteSpace(rawToken))
                throw new ArgumentException("Token KSeF jest pusty.", nameof(rawToken));

                rawToken = rawToken.Trim();

                // Czasem ktoś wkleja "something|SECRET..." – wybierz część po ostatnim '|'
                var idx = rawToken.LastIndexOf('|');
                if (idx >= 0 && idx < rawToken.Length - 1)
                    return rawToken.Substring(idx + 1).Trim();

                return rawToken;
            }

        /// <summary>
        /// The HttpClient is disposed only when the URL constructor created it.
        /// </summary>
        public void Dispose()
        {
            if (_disposeHttp)
                _http.Dispose();
        }
    }

    #region KSeF 2.0 DTO

    /// <summary>
    /// Response of the challenge call. Timestamp is encoded into the encrypted token, so the Kind
    /// it gets during deserialisation affects the cipher input.
    /// </summary>
    public class ChallengeResponse
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
    /// <summary>
    /// Model żądania POST /api/v2/auth/ksef-token
    /// </summary>
    public class InitTokenAuthenticationRequest
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("contextIdentifier")]
        public ContextIdentifier ContextIdentifier { get; set; }

        [JsonProperty("encryptedToken")]
        public string EncryptedToken { get; set; }
    }

    /// <summary>
    /// Identifies the context being authenticated; GetAccessTokenWithKsefTokenAsync always sends
    /// Type "Nip" with the caller's NIP as Value.
    /// </summary>
    public class ContextIdentifier
    {
        // np. Nip, InternalId, NipVatUe, PeppolId
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Model odpowiedzi z POST /api/v2/auth/ksef-token
    /// </summary>
    public class TokenAuthenticationInitResponse
    {
        /// <summary>
        /// Used, escaped, as the path segment of the status request.
        /// </summary>
        [JsonProperty("referenceNumber")]
        public string ReferenceNumber { get; set; }

        [JsonProperty("authenticationToken")]
        public JwtTokenInfo AuthenticationToken { get; set; }
    }

    /// <summary>
    /// The same shape is used for the authentication, access and refresh tokens: the token string
    /// plus its expiry time.
    /// </summary>
    public class JwtTokenInfo
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("validUntil")]
        public DateTime ValidUntil { get; set; }
    }

    /// <summary>
    /// Odpowiedź z /auth/token/redeem – wymiana authenticationToken na accessToken.
    /// </summary>
    public class TokensRedeemResponse
    {
        [JsonProperty("accessToken")]
        public JwtTokenInfo AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public JwtTokenInfo RefreshToken { get; set; }
    }

    #region Certyfikaty MF

    /// <summary>
    /// Usage defaults to an empty list, but a JSON null overwrites it with null; that is why the
    /// selection lambda checks for null.
    /// </summary>
    public class PublicKeyCertificate
    {
        [JsonProperty("certificate")]
        public string Certificate { get; set; } // Base64 DER

        [JsonProperty("validFrom")]
        public DateTime ValidFrom { get; set; }

        [JsonProperty("validTo")]
        public DateTime ValidTo { get; set; }

        [JsonProperty("usage")]
        public List<string> Usage { get; set; } = new List<string>();
    }

    #endregion

    #region Metadane faktur

    /// <summary>
    /// Body of the metadata query. GetInvoicesMetadataAsync fills it with SubjectType "Subject1"
    /// and a PermanentStorage date range.
    /// </summary>
    public class InvoiceMetadataQueryRequest
    {
        [JsonProperty("subjectType")]
        public string SubjectType { get; set; }

        [JsonProperty("dateRange")]
        public InvoiceDateRange DateRange { get; set; }
    }

    /// <summary>
    /// From and To come straight from the caller's fromUtc and toUtc, already checked to be in
    /// order.
    /// </summary>
    public class InvoiceDateRange
    {
        [JsonProperty("dateType")]
        public string DateType { get; set; }

        [JsonProperty("from")]
        public DateTime From { get; set; }

        [JsonProperty("to")]
        public DateTime To { get; set; }
    }

    /// <summary>
    /// Invoices starts as an empty list, so a body without an invoices field still yields an empty
    /// collection.
    /// </summary>
    public class QueryInvoicesMetadataResponse
    {
        [JsonProperty("hasMore")]
        public bool HasMore { get; set; }

        [JsonProperty("isTruncated")]
        public bool IsTruncated { get; set; }

        [JsonProperty("invoices")]
        public List<InvoiceMetadata> Invoices { get; set; } = new List<InvoiceMetadata>();
    }

    /// <summary>
    /// IssueDate and GrossAmount are nullable, so missing or null JSON values stay null instead of
    /// becoming defaults.
    /// </summary>
    public class InvoiceMetadata
    {
        [JsonProperty("ksefNumber")]
        public string KsefNumber { get; set; }

        [JsonProperty("invoiceNumber")]
        public string InvoiceNumber { get; set; }

        [JsonProperty("issueDate")]
        public DateTime? IssueDate { get; set; }

        [JsonProperty("grossAmount")]
        public decimal? GrossAmount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }
    }

    #endregion
    /// <summary>
    /// StartDate is not nullable, so a missing value deserialises to DateTime.MinValue.
    /// </summary>
    public class AuthStatusResponse
    {
        [JsonProperty("startDate")]
        public DateTime StartDate { get; set; }

        [JsonProperty("authenticationMethod")]
        public string AuthenticationMethod { get; set; }

        [JsonProperty("status")]
        public AuthStatus Status { get; set; }
    }

    /// <summary>
    /// The polling loop compares Code against 100: code 100 keeps it polling, and any other value
    /// stops it.
    /// </summary>
    public class AuthStatus
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
    #endregion
}
