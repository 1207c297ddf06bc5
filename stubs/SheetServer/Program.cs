// Stand-in for the print sheet server https://n8n.norrorio.example (fixed in src/PrintJob.cs),
// which these machines lack. HTTPS on 127.0.0.1:443 with the certificate that stubs/sheet-host.sh
// makes (it also points the name at this machine and gives Mono the CA). Serves the sheet
// GET /p/<path>.pdf from <sheets>/<path>.pdf and records each report GET /p/<path>/printed?pc=…&err=…
// as a line in the log file (and on stdout).
//   dotnet run --project stubs/SheetServer -- --sheets DIR [--log FILE]
using System.Net;
using System.Security.Cryptography.X509Certificates;

string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var sheets = Path.GetFullPath(Opt("--sheets") ?? throw new ArgumentException("--sheets DIR is required"));
var log = Path.GetFullPath(Opt("--log") ?? Path.Combine(sheets, "printed.log"));
var cert = Path.Combine(AppContext.BaseDirectory, "cert");
var gate = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l =>
    l.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(cert, "server.pem"), Path.Combine(cert, "server.key")))));
var app = builder.Build();

app.MapGet("/p/{**path}", (string path, HttpRequest req) =>
{
    if (path.EndsWith("/printed"))
    {
        var line = $"{DateTime.Now:s} {path[..^"/printed".Length]} pc={req.Query["pc"]} err={req.Query["err"]}";
        lock (gate) File.AppendAllText(log, line + "\n");
        Console.WriteLine(line);
        return Results.Text("ok");
    }
    var file = Path.Combine(sheets, path);
    Console.WriteLine($"{DateTime.Now:s} GET {path} {(File.Exists(file) ? "sent" : "missing")}");
    return path.EndsWith(".pdf") && File.Exists(file) ? Results.File(file, "application/pdf") : Results.Text("нет такого листа", statusCode: 404);
});

Console.WriteLine($"Sheet server stand-in on https://n8n.norrorio.example/ (127.0.0.1:443), sheets in {sheets}, reports to {log}");
app.Run();
