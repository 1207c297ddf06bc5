using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyraLor;

/// Device-code linking plus a bearer-token session over the /project cabinet.
/// Trace context rides X-Project-Id when a project is known.
/// Every secret is opaque.
internal sealed class CabinetClient
{
    public Uri Server { get; }
    private readonly HttpClient http;

    /// <summary>
    /// Request paths start with "/", so they resolve from the host root of server. The 30-second
    /// timeout applies to every call, including polling.
    /// </summary>
    public CabinetClient(Uri server)
    {
        Server = server;
        http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CyraLor/" + Program.Version + " (Windows)");
    }

    public sealed record DeviceCode(string DeviceCodeValue, string UserCode, string VerificationUri,
        string VerificationUriComplete, int Interval, int ExpiresIn);

    public async Task<DeviceCode> StartAsync(CancellationToken ct)
    {
        var body = new { machine = Environment.MachineName, platform = "Windows " + Environment.OSVersion.Version, connector_version = Program.Version };
        using var r = await http.PostAsJsonAsync("/project/connector/device/start", body, ct);
        var j = await ReadJson(r, ct);
        // Message preference: error_description, then error, then a localized text with the status
        // code.
        if (!r.IsSuccessStatusCode)
            throw new CabinetException(Str(j, "error_description") ?? Str(j, "error") ?? L.T("Кабинет не выдал код (", "The dashboard did not issue a code (") + (int)r.StatusCode + ")");
        // Interval and ExpiresIn default to 5 and 900 seconds when the dashboard omits them.
        return new DeviceCode(Str(j, "device_code")!, Str(j, "user_code")!, Str(j, "verification_uri")!,
            Str(j, "verification_uri_complete")!, j?["interval"]?.GetValue<int>() ?? 5, j?["expires_in"]?.GetValue<int>() ?? 900);
    }

    /// token and user once linked, nulls while pending, SlowDown when asked to poll slower; throws when denied or expired.
    public async Task<(string? Token, string? User, bool SlowDown)> PollAsync(string deviceCode, CancellationToken ct)
    {
        using var r = await http.PostAsJsonAsync("/project/connector/device/token", new { device_code = deviceCode }, ct);
        var j = await ReadJson(r, ct);
        // On success the token is whatever access_token holds, which is null if the field is
        // missing or not a string.
        if (r.IsSuccessStatusCode)
            return (Str(j, "access_token"), j?["user"]?["name"]?.GetValue<string>(), false);
        // A missing or unrecognized error value throws the generic linking exception.
        return Str(j, "error") switch
        {
            "authorization_pending" => (null, null, false),
            "slow_down" => (null, null, true),
            "access_denied" => throw new CabinetException(Str(j, "error_description") ?? L.T("Привязку отклонили в кабинете.", "Linking was declined in the dashboard.")),
            "expired_token" => throw new CabinetException(L.T("Код устарел — начните привязку заново.", "The code expired — start linking again.")),
            _ => throw new CabinetException(L.T("Кабинет не принял код привязки.", "The dashboard did not accept the linking code.")),
        };
    }

    /// Mints a one-time web sign-in ticket and returns its URL; null when the token was revoked.
    public async Task<string?> WebTicketAsync(string token, string? next, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/project/connector/web-ticket") { Content = JsonContent.Create(new { next }) };
        req.Headers.Authorization = new("Bearer", token);
        using var r = await http.SendAsync(req, ct);
        // 401 is checked before the body is read. It returns null here, whereas GetAsync throws
        // RevokedException.
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null; // revoked
        var j = await ReadJson(r, ct);
        if (!r.IsSuccessStatusCode) throw new CabinetException(L.T("Кабинет не открылся (", "The dashboard did not open (") + (int)r.StatusCode + ")");
        return Str(j, "url");
    }

    /// <summary>
    /// 401 throws RevokedException. Any other failure status, or a success whose body is not JSON,
    /// returns null, so callers cannot tell these apart.
    /// </summary>
    public async Task<JsonNode?> GetAsync(string token, string path, long? projectId, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.Authorization = new("Bearer", token);
        if (projectId is not null) req.Headers.Add("X-Project-Id", projectId.Value.ToString());
        using var r = await http.SendAsync(req, ct);
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new RevokedException();
        if (!r.IsSuccessStatusCode) return null;
        return await ReadJson(r, ct);
    }

    /// <summary>
    /// Project entry is looked up without an X-Project-Id header.
    /// </summary>
    public Task<JsonNode?> ProjectEntryAsync(string token, string code, CancellationToken ct) =>
        GetAsync(token, ProjectLaunch.DevicePath(code), null, ct);

    /// <summary>
    /// Forbidden maps to NoConsent. Every other failure maps to Failed.
    /// </summary>
    public enum Ingest { Sent, NoConsent, Failed }

    public async Task<Ingest> PostEpisodeAsync(string token, long? projectId, JsonObject body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/project/trace/ingest") { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new("Bearer", token);
        if (projectId is not null) req.Headers.Add("X-Project-Id", projectId.Value.ToString());
        // Network errors and timeouts become Failed instead of throwing. With no cancellation
        // token, only the client timeout ends the call.
        try
        {
            using var r = await http.SendAsync(req);
            if (r.IsSuccessStatusCode) return Ingest.Sent;
            return r.StatusCode == System.Net.HttpStatusCode.Forbidden ? Ingest.NoConsent : Ingest.Failed;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return Ingest.Failed; }
    }

    /// <summary>
    /// Any error is swallowed, so the caller carries on with local logout regardless.
    /// </summary>
    public async Task LogoutAsync(string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/project/connector/logout");
        req.Headers.Authorization = new("Bearer", token);
        try { using var _ = await http.SendAsync(req); } catch { /* best effort */ }
    }

    /// <summary>
    /// A malformed or empty body yields null instead of throwing.
    /// </summary>
    private static async Task<JsonNode?> ReadJson(HttpResponseMessage r, CancellationToken ct)
    {
        try { return JsonNode.Parse(await r.Content.ReadAsStringAsync(ct)); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON string, such as a number or
    /// an object.
    /// </summary>
    private static string? Str(JsonNode? j, string key) => j?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

internal sealed class CabinetException : Exception
{
    public CabinetException(string message) : base(message) { }
}

internal sealed class RevokedException : Exception
{
    public RevokedException() : base(L.T("Программа отвязана в кабинете.", "The app was unlinked in the dashboard.")) { }
}
