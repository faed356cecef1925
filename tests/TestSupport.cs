/*
 * Test infrastructure shared by the test classes. ScriptedServer is an HttpListener on a free
 * loopback port. It records each request, then answers with the status and body returned by the
 * test's script. TempDataDirectory points the static AppSettings.DataDirectory at a new temporary
 * folder and puts the previous value back on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TorraLia.HuginS1;
using Xunit;

// Testler AppSettings.DataDirectory gibi ortak durumu paylaştığı için sırayla çalışır.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraLia.HuginS1.Tests
{
    /// <summary>
    /// Headers is the listener's own collection. Its indexer returns null for a missing header,
    /// which the null assertions in the tests depend on.
    /// </summary>
    public class RecordedRequest
    {
        public string Method;
        public string Path;
        public NameValueCollection Headers;
        public string Body;
    }

    /// <summary>127.0.0.1'de, her isteği verilen senaryoyla cevaplayan küçük HTTP sunucusu.</summary>
    public sealed class ScriptedServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<RecordedRequest, (int status, string body)> _script;
        /// <summary>
        /// Filled from handler tasks while holding a lock on the list itself.
        /// </summary>
        public readonly List<RecordedRequest> Requests = new List<RecordedRequest>();
        public string Url { get; }

        /// <summary>
        /// The listener is started before the constructor returns, so clients can connect at once,
        /// and requests are accepted on a background task.
        /// </summary>
        public ScriptedServer(Func<RecordedRequest, (int status, string body)> script)
        {
            _script = script;
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused port, then releases it. The tests also use such a
        /// port as one with nothing listening.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            // Closing the listener in Dispose makes GetContextAsync throw, which ends this loop.
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request is handled on its own task, so a slow script answer does not hold
                // up other requests.
                var _ = Task.Run(() => Answer(ctx));
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            try
            {
                // The body is read in full before the script runs, so both the script and later
                // assertions can see it.
                var recorded = new RecordedRequest
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.AbsolutePath,
                    Headers = ctx.Request.Headers,
                    Body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()
                };
                // The request is recorded before the script runs, so it counts even if the answer
                // is delayed.
                lock (Requests) Requests.Add(recorded);
                var (status, body) = _script(recorded);
                ctx.Response.StatusCode = status;
                // A null body from the script is sent as an empty response.
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>AppSettings.DataDirectory'yi test süresince geçici bir klasöre yönlendirir.</summary>
    public sealed class TempDataDirectory : IDisposable
    {
        /// <summary>
        /// Captured when the object is created, before the constructor changes DataDirectory, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string _previous = AppSettings.DataDirectory;
        /// <summary>
        /// A new GUID in the folder name keeps each test's data apart.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "huginS1-test-" + Guid.NewGuid().ToString("N"));

        public TempDataDirectory()
        {
            Directory.CreateDirectory(Path);
            AppSettings.DataDirectory = Path;
        }

        public void Dispose()
        {
            AppSettings.DataDirectory = _previous;
            // IOException while deleting the folder is ignored.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
