// Stand-in for the NORRORIO cabinet server, which these machines lack: the device-code linking
// endpoints and the page where a person confirms or declines a code, the web ticket,
// /project/connector/me, trace ingest, logout, the signed update feed (/downloads) and the plain
// pages the program opens. Loopback only, state in memory, episodes stored as files.
//   dotnet run --project stubs/Cabinet -- --port N [--approve c12345] [--no-consent] [--episodes DIR]
//     [--update-exe PATH --update-version X.Y.Z] [--interval S] [--expires S]
// A run confirms a code the way the page does:
//   curl -d user_code=ABCD-EFGH -d action=allow http://127.0.0.1:N/device   (action=deny declines)
// and unlinks every token as a person would in the cabinet: curl -X POST http://127.0.0.1:N/stand-in/revoke
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;

string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var port = int.Parse(Opt("--port") ?? throw new ArgumentException("--port N is required"));
var approve = Opt("--approve");
var noConsent = args.Contains("--no-consent");
var interval = int.Parse(Opt("--interval") ?? "2");
var expires = int.Parse(Opt("--expires") ?? "600");
var updateExe = Opt("--update-exe") is { } exePath ? Path.GetFullPath(exePath) : null;
var updateVersion = Opt("--update-version") ?? "1.0.0";
var episodes = Path.GetFullPath(Opt("--episodes") ?? Path.Combine(Path.GetTempPath(), "cabinet-episodes-" + port));
Directory.CreateDirectory(episodes);

var gate = new object();
var codes = new Dictionary<string, Code>();          // device_code → code
var tokens = new Dictionary<string, string>();       // access token → user name
var tickets = new Dictionary<string, string>();      // one-time web ticket → next
var stored = 0;
var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string[] projectPages = ["/start.html", "/svodum.html", "/im-fresh.html", "/auto.html"];

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
var app = builder.Build();

// Every request on stdout, with the trace context it carries.
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}"
        + (ctx.Request.Headers["X-Project-Id"] is { Count: > 0 } p ? " X-Project-Id: " + p : ""));
});

string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
string? User(HttpContext c)
{
    var auth = c.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    lock (gate) return tokens.GetValueOrDefault(auth[7..].Trim());
}
string Random(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
IResult Error(string error, string? description = null, int status = 400) =>
    Results.Json(new { error, error_description = description }, statusCode: status);
IResult Page(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title></head><body><h1>{H(title)}</h1>{body}</body></html>",
    "text/html; charset=utf-8", Encoding.UTF8, status);
static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
static string Norm(string? userCode) => (userCode ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();

// RFC 8628 device authorization.
app.MapPost("/project/connector/device/start", async (HttpContext c) =>
{
    var body = await JsonNode.ParseAsync(c.Request.Body);
    const string letters = "BCDFGHJKLMNPQRSTVWXZ";
    var user = string.Concat(Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]));
    var code = new Code(Random(24), user[..4] + "-" + user[4..], DateTime.UtcNow.AddSeconds(expires)) { Interval = interval };
    lock (gate) codes[code.DeviceCode] = code;
    Console.WriteLine($"device code {code.UserCode} for {body?["machine"]} ({body?["platform"]}, connector {body?["connector_version"]})");
    var uri = Base(c) + "/device";
    return Results.Json(new
    {
        device_code = code.DeviceCode, user_code = code.UserCode, verification_uri = uri,
        verification_uri_complete = uri + "?user_code=" + code.UserCode, interval, expires_in = expires,
    });
});

app.MapPost("/project/connector/device/token", async (HttpContext c) =>
{
    var deviceCode = (await JsonNode.ParseAsync(c.Request.Body))?["device_code"]?.GetValue<string>();
    lock (gate)
    {
        if (deviceCode is null || !codes.TryGetValue(deviceCode, out var code)) return Error("invalid_grant");
        var now = DateTime.UtcNow;
        if (now > code.Expires) { codes.Remove(deviceCode); return Error("expired_token"); }
        var early = code.LastPoll is { } last && (now - last).TotalSeconds < code.Interval - 0.25;
        code.LastPoll = now;
        if (early) { code.Interval += 5; return Error("slow_down"); }
        if (code.Denied) { codes.Remove(deviceCode); return Error("access_denied", "Привязку этого компьютера отклонили в кабинете."); }
        if (code.User is null) return Error("authorization_pending");
        codes.Remove(deviceCode);
        var token = Random(32);
        tokens[token] = code.User;
        return Results.Json(new { access_token = token, token_type = "Bearer", user = new { name = code.User } });
    }
});

// The verification page: a person confirms or declines the code shown by the program.
app.MapGet("/device", (string? user_code) => Page("Привязка компьютера", $"""
    <form method="post" action="/device">
    <p><label>Код: <input name="user_code" value="{H(user_code)}"></label></p>
    <p><label>Ваше имя: <input name="name" value="Пользователь стенда"></label></p>
    <button name="action" value="allow">Подтвердить</button> <button name="action" value="deny">Отклонить</button>
    </form>
    """));

app.MapPost("/device", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync();
    string action = form["action"].ToString(), name = form["name"].ToString();
    lock (gate)
    {
        var code = codes.Values.FirstOrDefault(x => Norm(x.UserCode) == Norm(form["user_code"]));
        if (code is null) return Page("Код не найден", "<p>Проверьте код в программе.</p>", 404);
        if (DateTime.UtcNow > code.Expires) return Page("Код устарел", "<p>Начните привязку заново.</p>", 410);
        if (code.User is not null || code.Denied) return Page("Код уже использован", "", 409);
        if (action == "deny") { code.Denied = true; return Page("Привязка отклонена", "<p>Программа не получит доступ.</p>"); }
        if (action != "allow") return Page("Неизвестное действие", "", 400);
        code.User = string.IsNullOrWhiteSpace(name) ? "Пользователь стенда" : name.Trim();
        return Page("Компьютер привязан", $"<p>{H(code.User)}, вернитесь в программу.</p>");
    }
});

app.MapPost("/project/connector/web-ticket", async (HttpContext c) =>
{
    if (User(c) is null) return Results.Unauthorized();
    var next = (await JsonNode.ParseAsync(c.Request.Body))?["next"]?.GetValue<string>();
    var ticket = Random(24);
    lock (gate) tickets[ticket] = next is ['/', not '/', ..] or "/" ? next : "/";
    return Results.Json(new { url = Base(c) + "/ticket/" + ticket + "?next=" + Uri.EscapeDataString(tickets[ticket]) });
});

// A ticket signs the window in once; the page leads on to `next` and the project pages.
app.MapGet("/ticket/{ticket}", (string ticket) =>
{
    string? next;
    lock (gate) if (!tickets.Remove(ticket, out next)) return Page("Ссылка уже использована", "<p>Откройте кабинет из программы ещё раз.</p>", 410);
    return Page("Кабинет NORRORIO", $"<p>Вход выполнен.</p><p><a href=\"{H(next)}\">Продолжить</a></p>"
        + string.Concat(projectPages.Select(p => $"<p><a href=\"{p}\" target=\"_blank\">{p}</a></p>")));
});

app.MapGet("/project/connector/me", (HttpContext c, string? norrorio_start) =>
{
    if (User(c) is not { } name) return Results.Unauthorized();
    var projects = new JsonArray();
    if (approve is not null) projects.Add(new JsonObject { ["id"] = ProjectId(approve), ["name"] = "Проект " + approve });
    var me = new JsonObject { ["user"] = new JsonObject { ["name"] = name }, ["projects"] = projects };
    if (approve is not null && norrorio_start == approve) me["entry_project_id"] = ProjectId(approve);
    return Results.Content(me.ToJsonString(readable), "application/json");
});

app.MapPost("/project/trace/ingest", async (HttpContext c) =>
{
    if (User(c) is null) return Results.Unauthorized();
    if (noConsent) return Error("consent_required", "Запись рутин на ПК выключена в кабинете.", 403);
    var raw = await new StreamReader(c.Request.Body).ReadToEndAsync();
    var id = (JsonNode.Parse(raw) as JsonObject)?["episode"] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    if (id is null || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,64}\z")) return Error("invalid_episode");
    lock (gate) File.WriteAllText(Path.Combine(episodes, $"{++stored:D4}-{id}.json"), raw);
    return Results.Json(new { stored = id });
});

app.MapPost("/project/connector/logout", (HttpContext c) =>
{
    var auth = c.Request.Headers.Authorization.ToString();
    lock (gate) return auth.StartsWith("Bearer ") && tokens.Remove(auth[7..].Trim()) ? Results.NoContent() : Results.Unauthorized();
});

// For a run: the person unlinks the computer in the cabinet.
app.MapPost("/stand-in/revoke", () => { lock (gate) { var n = tokens.Count; tokens.Clear(); return Results.Json(new { revoked = n }); } });

// The signed update feed: the exe and its hash are read at request time.
app.MapGet("/downloads/version.json", () =>
{
    if (updateExe is null) return Results.NotFound();
    var bytes = File.ReadAllBytes(updateExe);
    var m = new JsonObject
    {
        ["schema"] = "norrorio.automatic.release/1", ["product"] = "cyralor", ["platform"] = "windows-x64", ["channel"] = "stable",
        ["version"] = updateVersion, ["url"] = "https://cabinet.norrorio.example/downloads/CyraLor.exe",
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["size"] = bytes.LongLength,
        ["notes"] = "Версия " + updateVersion + " со стенда кабинета.", ["notes_en"] = "Version " + updateVersion + " from the cabinet stand-in.",
    };
    // The payload exactly as AutomaticRelease.Payload builds it.
    var payload = "CYRALOR_UPDATE_V1\n" + string.Join("\n", new[] { "schema", "product", "platform", "channel", "version", "url", "sha256", "size", "notes", "notes_en" }
        .Select(k => k + "=" + (k == "size" ? bytes.LongLength.ToString(System.Globalization.CultureInfo.InvariantCulture) : m[k]!.GetValue<string>())));
    using var rsa = RSA.Create();
    rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-dev-key.pem")));
    m["signature_algorithm"] = "rsa-pss-sha256";
    m["signature"] = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    return Results.Content(m.ToJsonString(readable), "application/json");
});
app.MapGet("/downloads/CyraLor.exe", () => updateExe is null ? Results.NotFound() : Results.File(updateExe, "application/octet-stream"));

// Plain pages: the cabinet home (CabinetHome) and the project pages ProjectLaunch knows.
app.MapGet("/", (HttpContext c) => Page("Кабинет NORRORIO", $"<p>{H(c.Request.QueryString.ToString())}</p>"
    + string.Concat(projectPages.Select(p => $"<p><a href=\"{p}\" target=\"_blank\">{p}</a></p>"))));
foreach (var p in projectPages) app.MapGet(p, () => Page("Проект: " + p.Trim('/'), "<p>Страница проекта стенда.</p>"));

Console.WriteLine($"Cabinet stand-in on http://127.0.0.1:{port}/, episodes in {episodes}"
    + (updateExe is null ? "" : $", update {updateVersion} = {updateExe}"));
app.Run();

static long ProjectId(string code) => long.Parse(code[1..]);

sealed class Code(string deviceCode, string userCode, DateTime expires)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTime Expires { get; } = expires;
    public int Interval { get; set; }
    public DateTime? LastPoll { get; set; }
    public string? User { get; set; }   // the person who confirmed
    public bool Denied { get; set; }
}
