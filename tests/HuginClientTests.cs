/*
 * Tests HuginClient over HTTP against a ScriptedServer. In cloud mode the client exchanges the TSM
 * token for an access token once and reuses it. When a call returns 401 it gets a new token and
 * retries, and each call carries the identity headers from AppSettings. The log must show both
 * tokens masked. Other tests cover failures that come before or instead of a usable answer: a
 * missing TSM token, a refused local connection, a timeout, an error envelope and a non-JSON body.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorraLia.HuginS1.Hugin;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class HuginClientTests
    {
        /// <summary>
        /// Each token answer is numbered, so the Authorization header shows which token fetch a
        /// request used. expiresIn is sent as a string.
        /// </summary>
        private static string TokenAnswer(int n) => "{\"status\":\"SUCCESS\",\"data\":{\"accessToken\":\"AT" + n + "\",\"expiresIn\":\"300\"}}";
        private const string IdleAnswer = "{\"status\":\"SUCCESS\",\"data\":{\"state\":\"IDLE\"}}";

        /// <summary>
        /// RequestTimeoutSeconds is set to 1 so the slow status answer in the timeout test gives up
        /// quickly.
        /// </summary>
        private static AppSettings Cloud(string url, string tsmToken = "tsm-secret") => new AppSettings
        {
            Mode = ConnectionMode.Cloud, GatewayUrl = url, SoftwareId = "SW1", HardwareId = "HW1", SerialNo = "SN1",
            TsmToken = tsmToken, RequestTimeoutSeconds = 1
        };

        [Fact]
        public async Task Cloud_FetchesTokenOnce_SendsHeaders_AndRefreshesTokenAfter401()
        {
            using (var data = new TempDataDirectory())
            {
                // Handlers may run at the same time, so the counters are only changed through
                // Interlocked.
                int tokens = 0, statuses = 0;
                using (var server = new ScriptedServer(r =>
                {
                    if (r.Path == "/v1/tsm/token") return (200, TokenAnswer(Interlocked.Increment(ref tokens)));
                    // Only the second status request gets a 401. The client is expected to fetch
                    // AT2 and send that same status call again.
                    if (r.Path == "/v1/status" && Interlocked.Increment(ref statuses) == 2) return (401, "");
                    return (200, IdleAnswer);
                }))
                using (var client = new HuginClient(Cloud(server.Url)))
                {
                    Assert.True((await client.GetStatusAsync()).IsSuccess);
                    // This call sees the 401 and is retried, so the server records three status
                    // requests with AT1, AT1 and AT2.
                    Assert.True((await client.GetStatusAsync()).IsSuccess);
                    // With includeSerial false the X-SerialNo header is left out, but the other
                    // identity headers are still sent.
                    Assert.True((await client.GetSettingsAsync(includeSerial: false)).IsSuccess);
                    Assert.True((await client.CancelDocumentAsync("D1")).IsSuccess);

                    var token = server.Requests.Where(r => r.Path == "/v1/tsm/token").ToList();
                    // Two token fetches are expected: the first call, and the refresh after the
                    // 401.
                    Assert.Equal(2, token.Count);
                    Assert.Contains("\"tsmToken\":\"tsm-secret\"", token[0].Body);
                    // The token request itself is sent without an Authorization header, since it
                    // is what gets the bearer token.
                    Assert.Null(token[0].Headers["Authorization"]);
                    var status = server.Requests.Where(r => r.Path == "/v1/status").ToList();
                    Assert.Equal(new[] { "Bearer AT1", "Bearer AT1", "Bearer AT2" }, status.Select(r => r.Headers["Authorization"]));
                    Assert.Equal("SW1", status[0].Headers["X-SoftwareId"]);
                    Assert.Equal("HW1", status[0].Headers["X-HardwareId"]);
                    Assert.Equal("SN1", status[0].Headers["X-SerialNo"]);
                    var settings = server.Requests.Single(r => r.Path == "/v1/settings");
                    Assert.Null(settings.Headers["X-SerialNo"]);
                    Assert.Equal("HW1", settings.Headers["X-HardwareId"]);
                    // Cancelling a document is a POST with an empty JSON object as its body.
                    var cancel = server.Requests.Single(r => r.Path == "/v1/documents/D1/cancel");
                    Assert.Equal("POST", cancel.Method);
                    Assert.Equal("{}", cancel.Body);
                }
                // The log is read after the client is disposed. Both token values must show as
                // "***" inside the logged JSON.
                string log = File.ReadAllText(Logger.LogFile);
                Assert.DoesNotContain("tsm-secret", log);
                Assert.DoesNotContain("\"AT1\"", log);
                Assert.Contains("\"tsmToken\":\"***\"", log);
                Assert.Contains("\"accessToken\":\"***\"", log);
            }
        }

        [Fact]
        public async Task Cloud_WithoutTsmToken_FailsWithoutRequest()
        {
            using (new TempDataDirectory())
            using (var server = new ScriptedServer(r => (200, IdleAnswer)))
            using (var client = new HuginClient(Cloud(server.Url, tsmToken: "")))
            {
                // With an empty TSM token the client fails before sending anything, so the server
                // records no requests.
                var response = await client.GetStatusAsync();
                Assert.Equal("ERR_NO_TSM_TOKEN", response.ErrorCode);
                Assert.False(response.IsSuccess);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public async Task Local_RefusedConnection_IsConnectionError()
        {
            using (new TempDataDirectory())
            using (var client = new HuginClient(new AppSettings { DeviceIp = "127.0.0.1", DevicePort = ScriptedServer.FreePort(), SoftwareId = "SW1", HardwareId = "HW1" }))
            {
                var response = await client.GetStatusAsync();
                // A refused connection counts as a network error and not as a timeout.
                Assert.Equal("ERR_CONNECTION", response.ErrorCode);
                Assert.True(response.IsNetworkError);
                Assert.False(response.IsTimeout);
            }
        }

        [Fact]
        public async Task Cloud_Failures_TimeoutErrorEnvelopeAndNonJsonBody()
        {
            using (new TempDataDirectory())
            using (var server = new ScriptedServer(r =>
            {
                switch (r.Path)
                {
                    case "/v1/tsm/token": return (200, TokenAnswer(1));
                    // The 8-second sleep is far longer than the 1-second timeout, so
                    // GetStatusAsync gives up first.
                    case "/v1/status": Thread.Sleep(8000); return (200, IdleAnswer);
                    case "/v1/documents/D1/payments/EFT_POS":
                        return (417, "{\"status\":\"ERROR\",\"error\":{\"code\":\"ERR_INVALID_PAYMENT\",\"title\":\"Ödeme reddedildi\",\"description\":\"Yetersiz bakiye\"}}");
                    default: return (502, "<html>Bad gateway</html>");
                }
            }))
            using (var client = new HuginClient(Cloud(server.Url)))
            {
                var timeout = await client.GetStatusAsync();
                Assert.True(timeout.IsTimeout);
                Assert.Equal("ERR_TIMEOUT", timeout.ErrorCode);

                // 12.345 is sent as 12.35, rounded away from zero to two places.
                var rejected = await client.AddCardPaymentAsync("D1", 12.345m);
                Assert.Contains("\"amount\":12.35", server.Requests.Single(r => r.Path.EndsWith("EFT_POS")).Body);
                Assert.Equal(417, rejected.HttpStatus);
                Assert.Equal("ERR_INVALID_PAYMENT", rejected.ErrorCode);
                Assert.Equal("Ödeme reddedildi", rejected.ErrorTitle);
                Assert.Equal("Yetersiz bakiye", rejected.ErrorDescription);
                // ErrorMessage joins the envelope's title and description with " - ".
                Assert.Equal("Ödeme reddedildi - Yetersiz bakiye", rejected.ErrorMessage);

                // A 502 with an HTML body gives a null Body and uses the raw text as ErrorMessage.
                var html = await client.GetSettingsAsync();
                Assert.False(html.IsSuccess);
                Assert.Null(html.Body);
                Assert.Equal("<html>Bad gateway</html>", html.ErrorMessage);
            }
        }
    }
}
