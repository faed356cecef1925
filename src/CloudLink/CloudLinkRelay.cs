/*
 * Runs a background loop that polls a relay server for courier POS requests. Each request goes to
 * CloudLinkHandler.Handle in arrival order, and its result is posted back with RespondAsync under
 * the request id. The client comes from a factory asked on every pass, so a null client just
 * idles. Start and Stop share _cts: Start launches one loop per token, and Stop cancels it and
 * resets state. LastContactAt, LastError and LastDeviceRequestAt are written from the background
 * loop, and Changed is raised there on state transitions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.CloudLink
{
    /// <summary>
    /// Aktarma sunucusu üzerinden kurye POS cihazlarından gelen istekleri alır,
    /// yerel sipariş servisine uygular ve cevabını geri yazar.
    /// </summary>
    public sealed class CloudLinkRelay : IDisposable
    {
        /// <summary>
        /// Asked for a client on every loop pass; returning null pauses polling without setting an
        /// error.
        /// </summary>
        private readonly Func<RelayClient> _client;
        private CancellationTokenSource _cts;

        public CloudLinkRelay(Func<RelayClient> client)
        {
            _client = client;
        }

        public bool IsRunning => _cts != null;
        /// <summary>
        /// True only with no error and a successful poll within the last 30 seconds. After Stop,
        /// LastContactAt is null, so it reads false.
        /// </summary>
        public bool IsConnected => LastError == null && LastContactAt.HasValue && DateTime.Now - LastContactAt.Value < TimeSpan.FromSeconds(30);
        public DateTime? LastContactAt { get; private set; }
        /// <summary>Kurye POS cihazından gelen bir isteğin en son işlendiği an.</summary>
        public DateTime? LastDeviceRequestAt { get; private set; }
        public string LastError { get; private set; }

        public event Action Changed;

        private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Cap for the failed-poll backoff.
        /// </summary>
        private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

        public void Start()
        {
            // A second Start while running does nothing. The token is captured before the task
            // starts, so Stop can set _cts to null without the loop losing its cancellation
            // signal.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => LoopAsync(token));
        }

        public void Stop()
        {
            if (_cts == null) return;
            // Cancels the running loop and clears the connection state so that IsConnected and
            // LastError read as idle.
            _cts.Cancel();
            _cts = null;
            LastContactAt = null;
            LastError = null;
            Changed?.Invoke();
        }

        private async Task LoopAsync(CancellationToken token)
        {
            // Backoff for failed polls runs 2, 4, 8 and 16 seconds, then stays at 30. It resets to
            // 2 after any successful poll.
            var retryDelay = TimeSpan.FromSeconds(2);

            while (!token.IsCancellationRequested)
            {
                var handled = false;
                try
                {
                    var client = _client();
                    // With no client, the loop waits the idle delay and asks the factory again.
                    if (client == null) { await Task.Delay(IdleDelay, token).ConfigureAwait(false); continue; }

                    var poll = await client.PollAsync(token).ConfigureAwait(false);
                    if (!poll.IsSuccess)
                    {
                        SetError(poll.ErrorMessage);
                        // A failed poll waits the backoff delay, then continues, which skips the
                        // idle delay at the bottom of the loop.
                        await Task.Delay(retryDelay, token).ConfigureAwait(false);
                        retryDelay = TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, retryDelay.TotalSeconds * 2));
                        continue;
                    }
                    retryDelay = TimeSpan.FromSeconds(2);
                    SetConnected();

                    // A missing or non-array requests member counts as no requests, and non-object
                    // items are skipped.
                    var requests = poll.Data?["requests"] as JArray ?? new JArray();
                    foreach (var item in requests.OfType<JObject>())
                    {
                        // Method defaults to GET and is uppercased because Handle compares methods
                        // exactly.
                        var request = new RelayRequest {
                            Id      = item.Value<long>("id"),
                            SerialNo = item.Value<string>("serialNo"),
                            Method  = (item.Value<string>("method") ?? "GET").ToUpperInvariant(),
                            Route   = item.Value<string>("route"),
                            Body    = item.Value<string>("body"),
                            Async   = item.Value<bool?>("async") ?? false
                        };

                        Logger.Data($"Kurye ← {request.Method} {request.Route} [{request.SerialNo}]" + (string.IsNullOrEmpty(request.Body) ? "" : " " + request.Body));
                        var (status, body) = CloudLinkHandler.Handle(request);
                        Logger.Data($"Kurye → {status} {body?.ToString(Newtonsoft.Json.Formatting.None)}");

                        // If sending the response fails, it is only logged. The request still
                        // counts as handled, so it is not retried here.
                        var resp = await client.RespondAsync(request.Id, status, body, token).ConfigureAwait(false);
                        if (!resp.IsSuccess)
                            Logger.Warning($"Kurye isteğinin cevabı sunucuya iletilemedi (#{request.Id}): {resp.ErrorMessage}");

                        LastDeviceRequestAt = DateTime.Now;
                        handled = true;
                    }
                    // After a non-empty batch the idle delay is skipped, so the next poll runs at
                    // once; Changed fires once per batch.
                    if (handled) Changed?.Invoke();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is recorded as the connection error and the loop goes
                    // on. It then waits the idle delay, unless a request was already handled in
                    // this pass.
                    Logger.Error("Kurye bağlantısı hatası: " + ex);
                    SetError(ex.Message);
                }

                if (!handled)
                {
                    // Cancellation during the idle wait ends the loop.
                    try { await Task.Delay(IdleDelay, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        private void SetConnected()
        {
            // Changed is raised only on the change from error or never-connected to connected.
            // Every success still refreshes LastContactAt.
            bool changed = LastError != null || !LastContactAt.HasValue;
            if (LastError != null) Logger.Success("Kurye bağlantısı (aktarma sunucusu) yeniden kuruldu.");
            else if (!LastContactAt.HasValue) Logger.Success("Kurye bağlantısı kuruldu: kurye POS cihazları siparişleri görebilir.");
            LastError = null;
            LastContactAt = DateTime.Now;
            if (changed) Changed?.Invoke();
        }

        private void SetError(string message)
        {
            // Only the first failure after a healthy state is logged. Changed fires only when the
            // message text differs, so repeated identical errors stay quiet. LastContactAt is
            // kept, but IsConnected reads false while LastError is set.
            if (LastError == null) Logger.Warning("Kurye bağlantısı (aktarma sunucusu) kurulamadı: " + message);
            bool changed = LastError != message;
            LastError = message;
            if (changed) Changed?.Invoke();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
