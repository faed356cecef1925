/*
 * Sends REST calls to the fiscal device or, in cloud mode, to the gateway, and turns every reply,
 * timeout or connection failure into a HuginResponse instead of throwing. Each public endpoint
 * method goes through SendAsync. In cloud mode SendAsync first makes sure a bearer token is
 * cached, then calls SendRawAsync, and retries once with a freshly fetched token on HTTP 401.
 * SendRawAsync builds the headers and body, enforces a per-request deadline, and logs the request
 * and reply with token values masked. Parse then maps the JSON envelope (status, data, error) onto
 * the response. The cached token and its expiry are shared by all calls and guarded by a
 * single-slot semaphore.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.Hugin
{
    /// <summary>
    /// Hugin ÖKC REST istemcisi.
    ///
    /// Yerel modda cihaza sertifika doğrulaması olmadan, bulut modunda TSM Gateway'e Bearer token ile gider.
    ///
    /// Tüm yollar <c>/v1</c> altındadır:
    /// <c>POST /v1/tsm/token</c> (tsmToken → accessToken), <c>GET /v1/tsm/devices/{serialNo}</c>,
    /// <c>GET /v1/status</c>, <c>GET /v1/settings</c>,
    /// <c>POST/PUT /v1/documents...</c>, <c>/v1/reports/{X|Z}/print</c>.
    /// Sistem proxy'si yalnızca bulut modunda kullanılır.
    /// </summary>
    public sealed class HuginClient : IDisposable
    {
        /// <summary>
        /// Every request reads its mode, base URL, identity headers, serial number and timeouts
        /// from this object, which is taken from settings.Clone() at construction.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly HttpClient _http;
        /// <summary>
        /// A one-slot semaphore, so only one caller at a time checks or refreshes the cached token.
        /// </summary>
        private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        private string _accessToken;
        /// <summary>
        /// Starts at MinValue, so while _accessToken is still null the first cloud request fetches
        /// a token.
        /// </summary>
        private DateTime _accessTokenExpiresAt = DateTime.MinValue;

        /// <summary>
        /// This is a process-wide ServicePointManager setting, and it runs once before the first
        /// instance is created.
        /// </summary>
        static HuginClient()
        {
            // "Expect: 100-continue" başlığı gönderilmez.
            ServicePointManager.Expect100Continue = false;
        }

        public HuginClient(AppSettings settings)
        {
            _settings = settings.Clone();
            var handler = new HttpClientHandler
            {
                // Proxy yalnızca bulut modunda kullanılır; yerel cihaz trafiği proxy'yi atlar.
                UseProxy = _settings.Mode == ConnectionMode.Cloud,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            if (_settings.Mode == ConnectionMode.Local)
                handler.ServerCertificateCustomValidationCallback = (_, __, ___, ____) => true;
            // The client-level timeout is disabled because each request gets its own deadline
            // through a linked cancellation source in SendRawAsync.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.ExpectContinue = false;
        }

        public AppSettings Settings => _settings;

        #region Endpoints

        /// <summary>
        /// Passing includeSerial = false leaves out the X-SerialNo header for this call only.
        /// </summary>
        public Task<HuginResponse> GetSettingsAsync(bool includeSerial = true, CancellationToken ct = default) => SendAsync(HttpMethod.Get, "/v1/settings", null, _settings.RequestTimeoutSeconds, ct, includeSerial);
        public Task<HuginResponse> GetStatusAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Get, "/v1/status", null, _settings.RequestTimeoutSeconds, ct);
        public Task<HuginResponse> StartDocumentAsync(string docCategory = "SALE", CancellationToken ct = default) => SendAsync(HttpMethod.Post, "/v1/documents", new JObject { ["docCategory"] = docCategory }, _settings.RequestTimeoutSeconds, ct);
        /// <summary>
        /// Finalizing uses PaymentTimeoutSeconds, as do card payment, resume and the X/Z reports;
        /// the other calls use RequestTimeoutSeconds. Document ids are URI-escaped before they are
        /// put into the path.
        /// </summary>
        public Task<HuginResponse> FinalizeDocumentAsync(string documentId, JObject body, CancellationToken ct = default) => SendAsync(HttpMethod.Put, "/v1/documents/" + Uri.EscapeDataString(documentId), body, _settings.PaymentTimeoutSeconds, ct);
        public Task<HuginResponse> AddCardPaymentAsync(string documentId, decimal amount, JObject paymentRules = null, CancellationToken ct = default)
        {
            var body = new JObject { ["amount"] = NumberUtil.ToHuginAmount(amount) };
            // DeepClone attaches an independent copy, so the caller's paymentRules object is not
            // linked into this body.
            if (paymentRules != null) body["paymentRules"] = paymentRules.DeepClone();
            return SendAsync(HttpMethod.Post, "/v1/documents/" + Uri.EscapeDataString(documentId) + "/payments/EFT_POS", body, _settings.PaymentTimeoutSeconds, ct);
        }
        public Task<HuginResponse> ResumeDocumentAsync(string documentId, CancellationToken ct = default) => SendAsync(HttpMethod.Post, "/v1/documents/" + Uri.EscapeDataString(documentId) + "/resume", null, _settings.PaymentTimeoutSeconds, ct);
        public Task<HuginResponse> CancelDocumentAsync(string documentId, CancellationToken ct = default) => SendAsync(HttpMethod.Post, "/v1/documents/" + Uri.EscapeDataString(documentId) + "/cancel", null, _settings.RequestTimeoutSeconds, ct);
        public Task<HuginResponse> PrintCopyAsync(string receiptNo, CancellationToken ct = default) => SendAsync(HttpMethod.Post, "/v1/documents/" + Uri.EscapeDataString(receiptNo) + "/print", null, _settings.RequestTimeoutSeconds, ct);
        /// <summary>
        /// The X report is a GET and the Z report a POST, so the Z request goes out with an empty
        /// {} body.
        /// </summary>
        public Task<HuginResponse> PrintXReportAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Get, "/v1/reports/X/print", null, _settings.PaymentTimeoutSeconds, ct);
        public Task<HuginResponse> PrintZReportAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Post, "/v1/reports/Z/print", null, _settings.PaymentTimeoutSeconds, ct);
        /// <summary>TSM Gateway'deki cihaz kaydını getirir.</summary>
        public Task<HuginResponse> GetGatewayDeviceAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Get, "/v1/tsm/devices/" + Uri.EscapeDataString(_settings.SerialNo), null, _settings.RequestTimeoutSeconds, ct);

        #endregion

        /// <summary>
        /// Tokens are only involved in cloud mode; in local mode this is a single SendRawAsync
        /// call. In cloud mode a 401 triggers exactly one forced token refresh and one retry, and a
        /// second 401 is returned as is. A token failure is returned in place of the endpoint's
        /// response.
        /// </summary>
        private async Task<HuginResponse> SendAsync(HttpMethod method, string path, JObject body, int timeoutSeconds, CancellationToken ct, bool includeSerial = true)
        {
            if (_settings.Mode == ConnectionMode.Cloud)
            {
                var tokenError = await EnsureAccessTokenAsync(false, ct).ConfigureAwait(false);
                if (tokenError != null) return tokenError;
            }
            var response = await SendRawAsync(method, path, body, timeoutSeconds, ct, includeSerial, true).ConfigureAwait(false);
            if (_settings.Mode == ConnectionMode.Cloud && response.HttpStatus == 401)
            {
                var tokenError = await EnsureAccessTokenAsync(true, ct).ConfigureAwait(false);
                if (tokenError != null) return tokenError;
                response = await SendRawAsync(method, path, body, timeoutSeconds, ct, includeSerial, true).ConfigureAwait(false);
            }
            return response;
        }

        private async Task<HuginResponse> EnsureAccessTokenAsync(bool force, CancellationToken ct)
        {
            await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // On the fast path, a non-forced call with an unexpired cached token does nothing
                // and returns null, which SendAsync reads as success.
                if (!force && _accessToken != null && DateTime.UtcNow < _accessTokenExpiresAt) return null;
                var token = _settings.TsmToken;
                // Without a tsmToken no network call is made; a synthetic 401 error is returned
                // instead.
                if (string.IsNullOrWhiteSpace(token))
                    return new HuginResponse
                    {
                        HttpStatus = 401,
                        Status = "ERROR",
                        ErrorCode = "ERR_NO_TSM_TOKEN",
                        ErrorTitle = "TSM Token tanımlı değil",
                        ErrorDescription = "Bulut modunda Hugin GMP destek ekibinin verdiği tsmToken girilmelidir."
                    };
                Logger.Info("TSM Gateway erişim token'ı alınıyor...");
                // The token request itself is sent without a bearer header (withBearer false), and
                // it carries X-SerialNo when a serial is configured.
                var response = await SendRawAsync(HttpMethod.Post, "/v1/tsm/token", new JObject { ["tsmToken"] = token }, _settings.RequestTimeoutSeconds, ct, true, false).ConfigureAwait(false);
                // accessToken is looked up in data first, then at the top level of the body.
                var tokenValue = response.DataString("accessToken") ?? response.Body?.Value<string>("accessToken");
                // On failure the cached token is cleared, so later calls try again. A reply that
                // IsSuccess accepts but that lacks a token is relabelled ERROR, so callers do not
                // treat it as success.
                if (!response.IsSuccess || string.IsNullOrEmpty(tokenValue))
                {
                    _accessToken = null;
                    if (response.IsSuccess)
                    {
                        response.Status = "ERROR";
                        response.ErrorTitle = "Gateway yanıtında accessToken bulunamadı";
                    }
                    Logger.Error("TSM token alınamadı: " + response.ErrorMessage);
                    return response;
                }
                // expiresIn may look like "900", "15m" or "1h"; an absent or unparsable value
                // means 300 s. The cache expires 60 s early but never sooner than 30 s after
                // fetching: 900 gives 840 s, and 60 gives 30 s.
                int lifetime = ParseDuration(response.DataString("expiresIn")) ?? 300;
                _accessToken = tokenValue;
                _accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(30, lifetime - 60));
                Logger.Success($"TSM token alındı (geçerlilik {lifetime} sn).");
                return null;
            }
            finally { _tokenLock.Release(); }
        }

        /// <summary>
        /// Timeouts and HttpRequestException never escape; they become HuginResponse values with
        /// HttpStatus 0. Cancellation requested through ct is not caught and propagates to the
        /// caller.
        /// </summary>
        private async Task<HuginResponse> SendRawAsync(HttpMethod method, string path, JObject body, int timeoutSeconds, CancellationToken ct, bool includeSerial, bool withBearer)
        {
            string url = _settings.BaseUrl + path;
            using (var request = new HttpRequestMessage(method, url))
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Headers are added without validation, so the trimmed configured values are sent
                // unchanged.
                request.Headers.TryAddWithoutValidation("X-SoftwareId", _settings.SoftwareId?.Trim());
                request.Headers.TryAddWithoutValidation("X-HardwareId", _settings.HardwareId?.Trim());
                if (includeSerial && !string.IsNullOrWhiteSpace(_settings.SerialNo))
                    request.Headers.TryAddWithoutValidation("X-SerialNo", _settings.SerialNo.Trim());
                // The bearer header is attached only in cloud mode, only when withBearer is set,
                // and only once a token is cached.
                if (withBearer && _settings.Mode == ConnectionMode.Cloud && _accessToken != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                string content = null;
                if (body != null)
                {
                    content = body.ToString(Formatting.None);
                    request.Content = new StringContent(content, new UTF8Encoding(false), "application/json");
                }
                else if (method == HttpMethod.Post || method == HttpMethod.Put)
                {
                    content = "{}"; // POST/PUT gövdesiz isteklerde boş JSON gövde gönderilir
                    request.Content = new StringContent(content, new UTF8Encoding(false), "application/json");
                }
                // Logged bodies pass through MaskSecrets, so tsmToken and accessToken values
                // appear as ***.
                Logger.Data($"→ {method} {url}" + (content != null ? " " + MaskSecrets(content) : ""));
                // The deadline is at least 5 seconds whatever the setting, so a setting of 0 or 3
                // becomes 5.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)));
                try
                {
                    using (var httpResponse = await _http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                    {
                        // Any HTTP status, including 4xx and 5xx, is parsed and returned rather
                        // than thrown.
                        string raw = httpResponse.Content == null ? "" : await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var result = Parse((int)httpResponse.StatusCode, raw);
                        Logger.Data($"← {(int)httpResponse.StatusCode} {MaskSecrets(raw)}");
                        return result;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    Logger.Error($"Zaman aşımı ({timeoutSeconds} sn): {method} {path}");
                    return new HuginResponse
                    {
                        HttpStatus = 0,
                        Status = "ERROR",
                        IsTimeout = true,
                        ErrorCode = "ERR_TIMEOUT",
                        ErrorTitle = "Zaman aşımı",
                        ErrorDescription = $"Cihaz {timeoutSeconds} sn içinde yanıt vermedi. İşlemin sonucu belirsiz; durum sorgulanmalı."
                    };
                }
                catch (HttpRequestException http)
                {
                    // The inner exception's message is used when present, otherwise the outer one.
                    string detail = http.InnerException?.Message ?? http.Message;
                    Logger.Error($"Bağlantı hatası: {method} {url} - {detail}");
                    return new HuginResponse { HttpStatus = 0, Status = "ERROR", ErrorCode = "ERR_CONNECTION", ErrorTitle = "Cihaza bağlanılamadı", ErrorDescription = detail };
                }
            }
        }

        /// <summary>
        /// An empty body leaves Body, Status and Data null. Data falls back to the whole object
        /// when there is no data property, so readers of Data also see flat replies. Non-JSON text
        /// keeps Status null, and its first 300 characters become ErrorDescription.
        /// </summary>
        private static HuginResponse Parse(int httpStatus, string raw)
        {
            var result = new HuginResponse { HttpStatus = httpStatus, Raw = raw };
            if (string.IsNullOrWhiteSpace(raw)) return result;
            try
            {
                var json = JObject.Parse(raw);
                result.Body = json;
                result.Status = json.Value<string>("status");
                result.Data = json["data"] ?? json;
                if (json["error"] is JObject error)
                {
                    result.ErrorCode = error.Value<string>("code");
                    result.ErrorTitle = error.Value<string>("title");
                    // description is preferred; detail is used only when description is absent.
                    result.ErrorDescription = error.Value<string>("description") ?? error.Value<string>("detail");
                }
            }
            catch (JsonException)
            {
                result.ErrorDescription = raw.Length > 300 ? raw.Substring(0, 300) : raw;
            }
            return result;
        }

        private static int? ParseDuration(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Lower-casing lets "2H" match. A bare number means seconds, while "15m" gives 900,
            // "2h" 7200 and "1d" 86400. Anything else, such as "15 min", returns null.
            var match = Regex.Match(value.Trim().ToLowerInvariant(), @"^(\d+)\s*([smhd]?)$");
            if (!match.Success) return null;
            int amount = int.Parse(match.Groups[1].Value);
            switch (match.Groups[2].Value)
            {
                case "m": return amount * 60;
                case "h": return amount * 3600;
                case "d": return amount * 86400;
                default: return amount;
            }
        }

        private static string MaskSecrets(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Replaces the string value of any "tsmToken" or "accessToken" property with ***. For
            // example, "accessToken": "abc" becomes "accessToken":"***".
            return Regex.Replace(text, "\"(tsmToken|accessToken)\"\\s*:\\s*\"[^\"]*\"", "\"$1\":\"***\"");
        }

        public void Dispose()
        {
            // Disposing the HttpClient also disposes the handler it was created with.
            _http.Dispose();
            _tokenLock.Dispose();
        }
    }
}
