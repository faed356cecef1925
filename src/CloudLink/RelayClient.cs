/*
 * Talks to the relay server over HTTP. PollAsync fetches waiting courier requests, and
 * RespondAsync posts one answer by its id. Both go through SendAsync, which turns HTTP error
 * codes, its own 30-second timeout and HttpRequestException into a RelayResponse instead of
 * throwing. Cancellation through the caller's token still throws. Each instance reuses one
 * HttpClient that carries the relay key header on every request.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.CloudLink
{
    /// <summary>
    /// Aktarma sunucusu istemcisi: <c>GET {sunucu}/poll</c> bekleyen kurye isteklerini alır,
    /// <c>POST {sunucu}/respond</c> cevabı geri yazar. Her istek <c>X-Relay-Key</c> başlığını taşır.
    /// </summary>
    public sealed class RelayClient
    {
        /// <summary>
        /// Per-request limit, applied through a linked token because the HttpClient itself never
        /// times out.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private readonly string _serverUrl;
        private readonly HttpClient _http;

        public RelayClient(string serverUrl, string relayKey)
        {
            // Trailing slashes are removed so that appending "/poll" or "/respond" gives exactly
            // one slash.
            _serverUrl = (serverUrl ?? "").Trim().TrimEnd('/');
            // An infinite client timeout leaves only RequestTimeout and the caller's token to end
            // a call. This lets the catch below tell the two apart.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // Added without header validation, so the key is sent exactly as given.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Relay-Key", relayKey ?? "");
        }

        public Task<RelayResponse> PollAsync(CancellationToken ct) => SendAsync(HttpMethod.Get, "/poll", null, ct);

        /// <summary>
        /// Posts a body of the form {"id":..,"status":..,"body":..} for the polled request with
        /// that id.
        /// </summary>
        public Task<RelayResponse> RespondAsync(long id, int status, JObject body, CancellationToken ct) =>
            SendAsync(HttpMethod.Post, "/respond", new JObject { ["id"] = id, ["status"] = status, ["body"] = body }, ct);

        private async Task<RelayResponse> SendAsync(HttpMethod method, string path, JObject body, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(method, _serverUrl + path))
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Only RespondAsync passes a body; a poll is sent as a GET without content.
                if (body != null)
                    request.Content = new StringContent(body.ToString(Formatting.None), new UTF8Encoding(false), "application/json");
                // With the default completion option, SendAsync buffers the whole response under
                // this token. The 30 seconds therefore cover sending and downloading the response.
                timeoutCts.CancelAfter(RequestTimeout);
                try
                {
                    using (var httpResponse = await _http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                    {
                        // A response with no content is read as an empty string.
                        string raw = httpResponse.Content == null ? "" : await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var result = new RelayResponse { HttpStatus = (int)httpResponse.StatusCode };
                        // Empty, non-JSON or non-object text (an array, for example) leaves Body
                        // null but keeps HttpStatus.
                        try { result.Body = string.IsNullOrWhiteSpace(raw) ? null : JObject.Parse(raw); }
                        catch (JsonException) { }
                        // Failed answers prefer the server's error.title and error.description;
                        // otherwise the text is, for example, "HTTP 503".
                        if (!result.IsSuccess) result.ErrorMessage = ErrorText(result.Body) ?? "HTTP " + result.HttpStatus;
                        return result;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Reached only when the linked timeout fired; cancellation by the caller's
                    // token is rethrown.
                    return new RelayResponse { ErrorMessage = $"Aktarma sunucusu {RequestTimeout.TotalSeconds:0} sn içinde yanıt vermedi." };
                }
                catch (HttpRequestException ex)
                {
                    // The inner exception usually carries the more specific socket or TLS reason.
                    return new RelayResponse { ErrorMessage = ex.InnerException?.Message ?? ex.Message };
                }
            }
        }

        /// <summary>
        /// Example: title "A" with description "B" gives "A - B", title alone gives "A",
        /// description alone gives "B". A null body or neither field gives null.
        /// </summary>
        private static string ErrorText(JObject body)
        {
            var title = body?.SelectToken("error.title")?.ToString();
            var description = body?.SelectToken("error.description")?.ToString();
            if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(description)) return title + " - " + description;
            if (!string.IsNullOrEmpty(title)) return title;
            return string.IsNullOrEmpty(description) ? null : description;
        }
    }
}
