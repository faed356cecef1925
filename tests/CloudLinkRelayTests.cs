/*
 * Tests CloudLinkRelay and RelayClient against a ScriptedServer whose script decides each answer
 * by request path and by a counter of polls. In the first test the relay's first poll fails and
 * its error title shows up in LastError. The second poll hands over one device request, which the
 * relay answers by posting to the respond path. Errors then clear, the relay reports connected,
 * and Stop resets both flags. The second test checks how RelayClient builds ErrorMessage from an
 * error envelope, an empty body, a cancelled token and a refused connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TorraLia.HuginS1.CloudLink;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class CloudLinkRelayTests
    {
        /// <summary>
        /// Checks the condition every 50 ms for up to 15 seconds.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < until) Thread.Sleep(50);
            // The condition is checked one more time here, so running out of time fails the test
            // instead of letting it go on.
            Assert.True(condition());
        }

        [Fact]
        public void Relay_RecoversFromFailedPoll_HandlesRequestAndPostsAnswer_Stops()
        {
            // The temporary data directory holds the orders file written below and is deleted on
            // dispose.
            using (var data = new TempDataDirectory())
            {
                File.WriteAllText(Path.Combine(data.Path, "orders.json"), "[{\"OrderId\":\"A1\",\"OrderName\":\"Masa 1\",\"NetTotal\":25.5}]");
                // ScriptedServer answers each request on its own task, so the poll counter is only
                // changed through Interlocked.
                int polls = 0;
                using (var server = new ScriptedServer(r =>
                {
                    // Respond posts are answered before the counter goes up, so only polls advance
                    // the script.
                    if (r.Path == "/cloudlink/respond") return (200, "{\"status\":\"SUCCESS\"}");
                    switch (Interlocked.Increment(ref polls))
                    {
                        // The first poll fails with 503, and the test expects the envelope's title
                        // to become LastError.
                        case 1: return (503, "{\"status\":\"ERROR\",\"error\":{\"code\":\"ERR_BUSY\",\"title\":\"Sunucu bakımda\"}}");
                        // The second poll delivers one GET /orders request with id 42, which the
                        // relay must answer.
                        case 2: return (200, "{\"status\":\"SUCCESS\",\"data\":{\"requests\":[{\"id\":42,\"serialNo\":\"SN1\",\"method\":\"get\",\"route\":\"/orders\",\"body\":null,\"async\":false}]}}");
                        default: return (200, "{\"status\":\"SUCCESS\",\"data\":{\"requests\":[]}}");
                    }
                }))
                using (var relay = new CloudLinkRelay(() => new RelayClient(server.Url + "/cloudlink/", "relay-secret")))
                {
                    relay.Start();
                    Assert.True(relay.IsRunning);
                    // LastError becomes non-null once the first poll has failed.
                    WaitFor(() => relay.LastError != null);
                    Assert.Equal("Sunucu bakımda", relay.LastError);

                    WaitFor(() => relay.LastDeviceRequestAt != null);
                    // ToArray takes a snapshot because handler tasks keep adding to Requests.
                    var respond = server.Requests.ToArray().First(r => r.Path == "/cloudlink/respond");
                    var answer = JObject.Parse(respond.Body);
                    Assert.Equal(42, (long)answer["id"]);
                    Assert.Equal(200, (int)answer["status"]);
                    // The answer body is expected to carry the order from orders.json under a
                    // camelCase orderId key.
                    Assert.Equal("A1", (string)answer.SelectToken("body.data.orders[0].orderId"));
                    // Every recorded request, polls and the respond post alike, must carry the
                    // relay key header.
                    Assert.All(server.Requests.ToArray(), r => Assert.Equal("relay-secret", r.Headers["X-Relay-Key"]));
                    // Requests[0] is the failed first poll, which was sent as GET.
                    Assert.Equal("GET", server.Requests[0].Method);
                    // A later successful poll must clear the error set by the first one.
                    Assert.Null(relay.LastError);
                    Assert.True(relay.IsConnected);

                    // Stop is expected to reset IsRunning and IsConnected by the time it returns.
                    relay.Stop();
                    Assert.False(relay.IsRunning);
                    Assert.False(relay.IsConnected);
                }
            }
        }

        [Fact]
        public async Task RelayClient_ErrorMessages()
        {
            // This client uses the bare server URL. Any request with the wrong key gets 401, /poll
            // gets a 200 whose body says ERROR, and everything else gets 500 with an empty body.
            using (new TempDataDirectory())
            using (var server = new ScriptedServer(r =>
                r.Headers["X-Relay-Key"] != "relay-secret" ? (401, "{\"status\":\"ERROR\",\"error\":{\"code\":\"ERR_RELAY_KEY\",\"title\":\"Anahtar geçersiz\"}}")
                : r.Path == "/poll" ? (200, "{\"status\":\"ERROR\",\"error\":{\"title\":\"T\",\"description\":\"D\"}}")
                : (500, "")))
            {
                var wrongKey = await new RelayClient(server.Url, "yanlis").PollAsync(CancellationToken.None);
                Assert.Equal(401, wrongKey.HttpStatus);
                Assert.Equal("Anahtar geçersiz", wrongKey.ErrorMessage);

                var client = new RelayClient(server.Url, "relay-secret");
                var errorBody = await client.PollAsync(CancellationToken.None);
                Assert.False(errorBody.IsSuccess);
                // The HTTP status is 200 but the body status is ERROR, so IsSuccess is false and
                // the message is the title and description joined by " - ".
                Assert.Equal("T - D", errorBody.ErrorMessage);

                // A 500 with an empty body gives a null Body and falls back to "HTTP 500". The
                // posted JSON still contains an explicit "body":null.
                var empty = await client.RespondAsync(1, 200, null, CancellationToken.None);
                Assert.Null(empty.Body);
                Assert.Equal("HTTP 500", empty.ErrorMessage);
                Assert.Equal("{\"id\":1,\"status\":200,\"body\":null}", server.Requests.Last().Body);

                // A token that is already cancelled must throw OperationCanceledException or a
                // type derived from it.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.PollAsync(new CancellationToken(true)));
            }

            // Nothing listens on the port from FreePort, so no HTTP status arrives and HttpStatus
            // stays 0.
            var refused = await new RelayClient("http://127.0.0.1:" + ScriptedServer.FreePort(), "k").PollAsync(CancellationToken.None);
            Assert.Equal(0, refused.HttpStatus);
            Assert.False(refused.IsSuccess);
            Assert.False(string.IsNullOrEmpty(refused.ErrorMessage));
        }
    }
}
