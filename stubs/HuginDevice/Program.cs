// STAND-IN (stubs/): Hugin ÖKC cihazının ve TSM Gateway'in yerine geçen sade bir cihaz.
// Gerçek cihaz değildir: fiş basmaz, mali hafıza tutmaz; HuginClient'ın iki modda çalışabilmesi içindir.
//   dotnet run --project stubs/HuginDevice -- <cihaz-ayarları.json> <cihazPortu> <gatewayPortu> <tsmToken>
// Yerel mod: https://127.0.0.1:{cihazPortu} (başlangıçta üretilen kendinden imzalı sertifika ile).
// Bulut modu: http://127.0.0.1:{gatewayPortu} — POST /v1/tsm/token ve Bearer token ile aynı /v1 çağrıları.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 4)
{
    Console.Error.WriteLine("Kullanım: HuginDevice <cihaz-ayarları.json> <cihazPortu> <gatewayPortu> <tsmToken>");
    return 2;
}
var deviceSettings = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
string serialNo = deviceSettings["serialNo"]?.GetValue<string>() ?? "";
int devicePort = int.Parse(args[1]), gatewayPort = int.Parse(args[2]);
string tsmToken = args[3];

var relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var sync = new object();
var accessTokens = new HashSet<string>();
JsonObject openDocument = null;
var receipts = new Dictionary<int, JsonObject>();
int nextDocument = 1, receiptNo = 0, zNo = 1, receiptsSinceZ = 0;
decimal totalSinceZ = 0m;

using var rsa = RSA.Create(2048);
var certRequest = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var cert = certRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o =>
{
    o.Listen(IPAddress.Loopback, devicePort, l => l.UseHttps(cert));
    o.Listen(IPAddress.Loopback, gatewayPort);
});
var app = builder.Build();

static JsonObject Metadata() => new JsonObject { ["timestamp"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") };
static (int, JsonObject) Ok(JsonNode data) => (200, new JsonObject { ["status"] = "SUCCESS", ["data"] = data, ["metadata"] = Metadata() });
static (int, JsonObject) Error(int status, string code, string title, string description = null) =>
    (status, new JsonObject
    {
        ["status"] = "ERROR",
        ["error"] = new JsonObject { ["code"] = code, ["title"] = title, ["description"] = description },
        ["metadata"] = Metadata()
    });
static decimal Amount(JsonNode node) => node == null ? 0m : decimal.Parse(node.ToJsonString().Trim('"'), System.Globalization.CultureInfo.InvariantCulture);

(int, JsonObject) Handle(HttpContext ctx, JsonObject body)
{
    var headers = ctx.Request.Headers;
    if (string.IsNullOrWhiteSpace(headers["X-SoftwareId"]) || string.IsNullOrWhiteSpace(headers["X-HardwareId"]))
        return Error(401, "ERR_UNAUTHORIZED", "Yazılım ya da donanım kimliği eksik");
    if (headers.ContainsKey("X-SerialNo") && headers["X-SerialNo"] != serialNo)
        return Error(401, "ERR_UNAUTHORIZED", "Sicil no eşleşmiyor");

    string method = ctx.Request.Method;
    var parts = ctx.Request.Path.Value.Trim('/').Split('/');
    bool gateway = ctx.Connection.LocalPort == gatewayPort;
    if (gateway)
    {
        if (method == "POST" && ctx.Request.Path == "/v1/tsm/token")
        {
            if (body["tsmToken"]?.GetValue<string>() != tsmToken) return Error(401, "ERR_INVALID_TOKEN", "TSM token geçersiz");
            string token = Guid.NewGuid().ToString("N");
            accessTokens.Add(token);
            return Ok(new JsonObject { ["accessToken"] = token, ["expiresIn"] = "300" });
        }
        string auth = headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !accessTokens.Contains(auth.Substring(7)))
            return Error(401, "ERR_INVALID_TOKEN", "Erişim token'ı geçersiz");
        if (method == "GET" && parts.Length == 4 && parts[1] == "tsm" && parts[2] == "devices")
            return parts[3] == serialNo
                ? Ok(new JsonObject { ["serialNo"] = serialNo, ["status"] = "ONLINE", ["merchant"] = deviceSettings["merchant"]?.DeepClone() })
                : Error(404, "ERR_DEVICE_NOT_FOUND", "Cihaz bulunamadı");
    }

    string path = ctx.Request.Path.Value;
    if (method == "GET" && path == "/v1/status")
        return Ok(openDocument == null
            ? new JsonObject { ["state"] = "IDLE" }
            : new JsonObject { ["state"] = "DOC", ["activeDocument"] = new JsonObject { ["documentId"] = openDocument["documentId"]?.DeepClone() } });
    if (method == "GET" && path == "/v1/settings") return Ok(deviceSettings.DeepClone());
    if (parts.Length == 4 && parts[1] == "reports" && parts[3] == "print" && ((method == "GET" && parts[2] == "X") || (method == "POST" && parts[2] == "Z")))
    {
        var report = new JsonObject { ["reportType"] = parts[2], ["zNo"] = zNo, ["receiptCount"] = receiptsSinceZ, ["total"] = totalSinceZ };
        if (parts[2] == "Z") { zNo++; receiptsSinceZ = 0; totalSinceZ = 0m; }
        Console.WriteLine($"{parts[2]} raporu basıldı: {report.ToJsonString()}");
        return Ok(report);
    }
    if (parts.Length < 2 || parts[1] != "documents") return Error(404, "ERR_NOT_FOUND", "Kaynak bulunamadı");

    if (method == "POST" && parts.Length == 2)
    {
        if (openDocument != null) return Error(409, "ERR_INVALID_STATE", "Cihazda açık belge var", "Açık belge: " + openDocument["documentId"]);
        openDocument = new JsonObject
        {
            ["documentId"] = "D" + nextDocument++.ToString("00000"),
            ["docCategory"] = body["docCategory"]?.DeepClone() ?? "SALE",
            ["payments"] = new JsonArray()
        };
        return Ok(openDocument.DeepClone());
    }
    if (method == "POST" && parts.Length == 4 && parts[3] == "print")
    {
        if (!int.TryParse(parts[2], out int no) || !receipts.TryGetValue(no, out var receipt))
            return Error(404, "ERR_RECEIPT_NOT_FOUND", "Fiş bulunamadı");
        Console.WriteLine($"Fiş kopyası basıldı: {no}");
        return Ok(receipt.DeepClone());
    }
    if (openDocument == null || openDocument["documentId"]?.GetValue<string>() != parts.ElementAtOrDefault(2))
        return Error(404, "ERR_DOCUMENT_NOT_FOUND", "Belge bulunamadı");

    if (method == "POST" && parts.Length == 5 && parts[3] == "payments" && parts[4] == "EFT_POS")
    {
        var payment = new JsonObject
        {
            ["type"] = "EFT_POS",
            ["amount"] = Amount(body["amount"]),
            ["authorizationCode"] = Random.Shared.Next(100000, 999999).ToString(),
            ["transactionTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
        };
        openDocument["payments"].AsArray().Add(payment);
        return Ok(payment.DeepClone());
    }
    if (method == "PUT" && parts.Length == 3)
    {
        var totals = body["totals"]?.DeepClone() ?? new JsonObject();
        var receipt = new JsonObject
        {
            ["documentId"] = openDocument["documentId"]?.DeepClone(),
            ["receiptNo"] = ++receiptNo,
            ["zNo"] = zNo,
            ["totals"] = totals,
            ["payments"] = openDocument["payments"]?.DeepClone()
        };
        receipts[receiptNo] = receipt;
        receiptsSinceZ++;
        totalSinceZ += Amount(totals["netTotal"] ?? totals["documentTotal"]);
        openDocument = null;
        Console.WriteLine($"Fiş kapatıldı: Z {zNo} fiş {receiptNo}");
        return Ok(receipt.DeepClone());
    }
    if (method == "POST" && parts.Length == 4 && parts[3] == "resume") return Ok(openDocument.DeepClone());
    if (method == "POST" && parts.Length == 4 && parts[3] == "cancel")
    {
        var cancelled = openDocument;
        openDocument = null;
        cancelled["state"] = "CANCELLED";
        return Ok(cancelled);
    }
    return Error(405, "ERR_INVALID_METHOD", "Desteklenmeyen işlem", method + " " + path);
}

app.Run(async ctx =>
{
    string raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    JsonObject body;
    try { body = string.IsNullOrWhiteSpace(raw) ? new JsonObject() : JsonNode.Parse(raw).AsObject(); }
    catch (Exception) { body = null; }
    (int status, JsonObject answer) result;
    lock (sync) result = body == null ? Error(400, "ERR_DATA_CORRUPT", "Mesaj hatalı") : Handle(ctx, body);
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} → {result.status}");
    ctx.Response.StatusCode = result.status;
    ctx.Response.ContentType = "application/json";
    await ctx.Response.WriteAsync(result.answer.ToJsonString(relaxed));
});

Console.WriteLine($"Hugin cihazı (stand-in) {serialNo}: https://127.0.0.1:{devicePort} (yerel), http://127.0.0.1:{gatewayPort} (TSM Gateway).");
app.Run();
return 0;
