// STAND-IN (stubs/): kurye POS cihazları ile program arasındaki aktarma sunucusunun yerine geçen
// küçük bir sunucu. Gerçek sunucu değildir; yalnızca 127.0.0.1'de dinler.
//   dotnet run --project stubs/RelayServer -- <port> <relayKey>
// Program tarafı: GET /cloudlink/poll, POST /cloudlink/respond (X-Relay-Key başlığı ile).
// Cihaz tarafı:  METHOD /cloudlink/device/{serialNo}/{route...} — programın cevabını 30 sn bekler.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2)
{
    Console.Error.WriteLine("Kullanım: RelayServer <port> <relayKey>");
    return 2;
}
int port = int.Parse(args[0]);
string relayKey = args[1];

var queue = new ConcurrentQueue<JsonObject>();
var waiting = new ConcurrentDictionary<long, TaskCompletionSource<(int status, string body)>>();
long nextId = 0;
var relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
var app = builder.Build();

IResult Json(int status, JsonNode body) => Results.Content(body.ToJsonString(relaxed), "application/json", null, status);
IResult Error(int status, string code, string title) =>
    Json(status, new JsonObject { ["status"] = "ERROR", ["error"] = new JsonObject { ["code"] = code, ["title"] = title } });
bool KeyOk(HttpContext ctx) => ctx.Request.Headers["X-Relay-Key"] == relayKey;

app.MapGet("/cloudlink/poll", (HttpContext ctx) =>
{
    if (!KeyOk(ctx)) return Error(401, "ERR_RELAY_KEY", "Aktarma anahtarı geçersiz");
    var requests = new JsonArray();
    while (queue.TryDequeue(out var request)) requests.Add(request);
    return Json(200, new JsonObject { ["status"] = "SUCCESS", ["data"] = new JsonObject { ["requests"] = requests } });
});

app.MapPost("/cloudlink/respond", async (HttpContext ctx) =>
{
    if (!KeyOk(ctx)) return Error(401, "ERR_RELAY_KEY", "Aktarma anahtarı geçersiz");
    JsonNode answer;
    try { answer = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
    catch (JsonException) { return Error(400, "ERR_DATA_CORRUPT", "Mesaj hatalı"); }
    long id = answer?["id"]?.GetValue<long>() ?? -1;
    if (!waiting.TryRemove(id, out var pending)) return Error(404, "ERR_REQUEST_NOT_FOUND", "Bekleyen istek bulunamadı");
    pending.TrySetResult((answer["status"]?.GetValue<int>() ?? 200, answer["body"]?.ToJsonString(relaxed) ?? ""));
    Console.WriteLine($"#{id} cevaplandı: {answer["status"]}");
    return Json(200, new JsonObject { ["status"] = "SUCCESS" });
});

app.Map("/cloudlink/device/{serialNo}/{**route}", async (HttpContext ctx, string serialNo, string route) =>
{
    string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    long id = Interlocked.Increment(ref nextId);
    var pending = new TaskCompletionSource<(int status, string body)>(TaskCreationOptions.RunContinuationsAsynchronously);
    waiting[id] = pending;
    queue.Enqueue(new JsonObject
    {
        ["id"] = id,
        ["serialNo"] = serialNo,
        ["method"] = ctx.Request.Method,
        ["route"] = "/" + route,
        ["body"] = string.IsNullOrEmpty(body) ? null : body,
        ["async"] = false
    });
    Console.WriteLine($"#{id} kuyrukta: {ctx.Request.Method} /{route} [{serialNo}]");
    var done = await Task.WhenAny(pending.Task, Task.Delay(TimeSpan.FromSeconds(30)));
    if (done != pending.Task)
    {
        waiting.TryRemove(id, out _);
        return Error(504, "ERR_TIMEOUT", "Program 30 sn içinde cevap vermedi");
    }
    var (status, answer) = pending.Task.Result;
    return Results.Content(answer, "application/json", null, status);
});

Console.WriteLine($"Aktarma sunucusu (stand-in) http://127.0.0.1:{port}/cloudlink dinliyor.");
app.Run();
return 0;
