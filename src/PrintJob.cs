/*
 * Turns a "norrorio-print:" link into a silent print. Parse normalises the link and checks it
 * against one allowed URL shape. Run then downloads that sheet's PDF under a size cap, rasterises
 * at most 50 pages and sends them to a printer, and finally reports success or a short error text
 * back to the sheet URL. Register and Unregister write or delete the per-user scheme handler.
 * Through AllowInBrowsers and MergePolicy, they also add or remove this scheme's entry in browser
 * auto-launch policies under both registry hives, logging one line per attempted policy key into
 * PolicyLog.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace CyraLor;

/// <summary>
/// Печать по ссылке "norrorio-print:&lt;адрес листа&gt;": обработчик скачивает PDF листа
/// и без диалога отправляет его в очередь принтера.
/// </summary>
internal static class PrintJob
{
    public const string Scheme = "norrorio-print";
    /// <summary>
    /// Cap of 20 MiB (20,971,520 bytes). It is checked against Content-Length and again while the
    /// body streams in.
    /// </summary>
    private const long MaxPdf = 20L * 1024 * 1024;
    /// <summary>
    /// The only origin that MergePolicy writes into the policy entries.
    /// </summary>
    private const string Origin = "https://n8n.norrorio.example";
    /// <summary>
    /// Accepts exactly two shapes, each ending in a 16-character lowercase hex id. The first is
    /// /p/t/{name}/{yyyy-mm-dd}/{id}, where name has no slash, query, fragment or whitespace. The
    /// second is /p/g/{name}/{id}, where name is 1 to 80 word characters, dots or hyphens. The
    /// pattern is anchored at both ends, so extra path segments or a port fail.
    /// </summary>
    private static readonly Regex Allowed = new(
        @"^https://n8n\.norrorio\.example/p/(t/[^/?#\s]+/\d{4}-\d{2}-\d{2}|g/[\w.-]{1,80})/[0-9a-f]{16}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Relative keys, each tried under both HKLM and HKCU.
    /// </summary>
    private static readonly string[] PolicyKeys =
    [
        @"Software\Policies\Microsoft\Edge",
        @"Software\Policies\Google\Chrome",
    ];

    /// <summary>Журнал записи браузерных политик в реестр.</summary>
    public static readonly List<string> PolicyLog = [];

    /// <summary>Адрес листа или null, если аргумент не печатный.</summary>
    public static string? Parse(string? arg)
    {
        // The prefix is compared case-insensitively. Null, blank or foreign arguments give null,
        // which Run turns into exit code 2.
        if (string.IsNullOrWhiteSpace(arg) || !arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            return null;
        var raw = arg[(Scheme.Length + 1)..].TrimStart('/');
        string url;
        // The tail is percent-decoded once, so an encoded link such as "https%3A%2F%2F..." becomes
        // a plain URL before matching. Any exception while decoding yields null.
        try { url = Uri.UnescapeDataString(raw); }
        catch { return null; }
        // Хвостовой слэш, якорь и строка запроса отбрасываются.
        // Fragment and query are cut before matching because the regex ends at the id and would
        // reject them.
        var at = url.IndexOf('#');
        if (at >= 0) url = url[..at];
        var q = url.IndexOf('?');
        if (q >= 0) url = url[..q];
        // Example: ".../p/g/main/0123456789abcdef/?x=1" loses "?x=1", then the trailing slash, and
        // then matches.
        url = url.Trim().TrimEnd('/');
        return Allowed.IsMatch(url) ? url : null;
    }

    /// <summary>
    /// Returns 2 for a link Parse rejects, 1 for any download or print failure, and 0 after
    /// printing. Report runs for 0 and 1 but not for 2.
    /// </summary>
    public static int Run(string arg, string? printer = null, string? toFile = null)
    {
        var url = Parse(arg);
        if (url is null) return 2;
        string? err = null;
        // The PDF comes from the sheet URL plus ".pdf". The job title is "NORRORIO " plus the name
        // from DocName.
        try { Print(Download(url + ".pdf").GetAwaiter().GetResult(), "NORRORIO " + DocName(url), printer, toFile); }
        catch (Exception e) { err = Human(e); }
        Report(url, err);
        return err is null ? 0 : 1;
    }

    private static string DocName(string url)
    {
        // Example: ".../p/t/crew%20a/{day}/{id}" gives parts[^3] = "crew%20a", which decodes to
        // "crew a". Group links take parts[^2] instead. A decoding exception falls back to "лист".
        var parts = url.Split('/');
        try
        {
            if (url.Contains("/p/g/")) // сводный: /p/g/{name}/{id}
                return Uri.UnescapeDataString(parts[^2]);
            // один бригадир: /p/t/{name}/{день}/{id}
            return Uri.UnescapeDataString(parts[^3]);
        }
        catch { return "лист"; }
    }

    private static async Task<byte[]> Download(string url)
    {
        // Redirects are off, so only a direct success answer from the checked URL is used. The
        // 90-second timeout covers the whole request.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CyraLor/{Program.Version} (Windows; print)");
        // ResponseHeadersRead lets the length check below run before the body is buffered.
        using var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!r.IsSuccessStatusCode)
        {
            var text = await SafeText(r);
            // The message carries the numeric status and at most 80 characters of the body.
            throw new PrintFailure($"лист не получен: {(int)r.StatusCode} {text}");
        }
        // A declared length over the cap fails at once. Without a declared length, the loop
        // enforces the cap instead.
        if (r.Content.Headers.ContentLength is { } n && n > MaxPdf)
            throw new PrintFailure("лист больше 20 МБ");
        using var s = await r.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buf = new byte[65536];
        int got;
        while ((got = await s.ReadAsync(buf)) > 0)
        {
            ms.Write(buf, 0, got);
            // Checked after every chunk, so the buffer overshoots the cap by at most one 64 KiB
            // read before failing.
            if (ms.Length > MaxPdf) throw new PrintFailure("лист больше 20 МБ");
        }
        var pdf = ms.ToArray();
        // Без сигнатуры %PDF лучше ошибка, чем печать мусора.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
            throw new PrintFailure("сервер прислал не PDF");
        return pdf;
    }

    private static async Task<string> SafeText(HttpResponseMessage r)
    {
        // Any failure reading the body gives an empty string, so the status error is still thrown.
        try { var t = (await r.Content.ReadAsStringAsync()).Trim(); return t.Length > 80 ? t[..80] : t; }
        catch { return ""; }
    }

    /// <summary>PDF печатается по страницам: каждая вписывается в печатную область
    /// с сохранением пропорций, ориентация бумаги выбирается по странице.
    /// printer — имя принтера (иначе принтер по умолчанию), toFile — печать в файл.</summary>
    internal static void Print(byte[] pdf, string name, string? printer = null, string? toFile = null)
    {
        // Rendering comes before the printer checks, so a bad PDF fails with its own message.
        // Every rendered Image is disposed in the finally below.
        List<Image> pages = Render(pdf).GetAwaiter().GetResult();
        if (pages.Count == 0) throw new PrintFailure("в листе нет страниц");
        try
        {
            using var doc = new System.Drawing.Printing.PrintDocument();
            doc.DocumentName = name;
            // StandardPrintController prints without a progress dialog.
            doc.PrintController = new System.Drawing.Printing.StandardPrintController();
            // Mono throws NullReferenceException for a name CUPS lacks, after taking it: IsValid then says false
            if (printer is not null) try { doc.PrinterSettings.PrinterName = printer; } catch (NullReferenceException) { }
            if (toFile is not null)
            {
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = toFile;
            }
            // Checked after the name and file settings are applied, so an unknown printer fails
            // here with a readable message instead of inside Print.
            if (!doc.PrinterSettings.IsValid)
                throw new PrintFailure(printer is null ? "нет принтера по умолчанию" : "нет принтера " + printer);
            // Shared page index. QueryPageSettings reads it before each page and PrintPage
            // advances it after drawing.
            var i = 0;
            doc.QueryPageSettings += (_, e) =>
            {
                // Math.Min keeps the index in range if settings are queried once more after the
                // last page.
                var img = pages[Math.Min(i, pages.Count - 1)];
                // Orientation is chosen per page: a 2480x3508 raster stays portrait, while a
                // 3508x2480 one turns landscape.
                e.PageSettings.Landscape = img.Width > img.Height;
                e.PageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
            };
            doc.PrintPage += (_, e) =>
            {
                var img = pages[i];
                var area = e.PageSettings.PrintableArea;
                if (area.IsEmpty) area = e.PageBounds; // Mono never fills PrintableArea
                float w = area.Width, h = area.Height;
                // область принтера иногда отдаётся не в той ориентации, что бумага
                if (e.PageBounds.Width > e.PageBounds.Height != w > h) (w, h) = (h, w);
                // Uniform fit-to-area scale. Example: a 2480x3508 image in an 827x1169 area gives
                // k = min(0.33347, 0.33324) = 0.33324, so dw ≈ 826.4 and dh ≈ 1169, centred with a
                // 0.3 offset.
                var k = Math.Min(w / img.Width, h / img.Height);
                var dw = img.Width * k;
                var dh = img.Height * k;
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(img, (w - dw) / 2f, (h - dh) / 2f, dw, dh);
                // Pre-increment moves to the next page, and printing stops after the last one.
                e.HasMorePages = ++i < pages.Count;
            };
            doc.Print();
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    /// <summary>Страницы PDF растрируются через Windows.Data.Pdf в 300 точек на дюйм,
    /// не больше 50 страниц.</summary>
    private static async Task<List<Image>> Render(byte[] pdf)
    {
        // Copies the bytes into an in-memory WinRT stream. DetachStream releases the writer's
        // hold, so disposing the writer leaves mem usable for LoadFromStreamAsync.
        using var mem = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(mem.GetOutputStreamAt(0));
        writer.WriteBytes(pdf);
        await writer.StoreAsync();
        await writer.FlushAsync();
        writer.DetachStream();
        PdfDocument doc;
        // The load failure is wrapped in PrintFailure, so Human shows the parser's message.
        try { doc = await PdfDocument.LoadFromStreamAsync(mem); }
        catch (Exception e) { throw new PrintFailure("PDF не читается: " + e.Message); }
        var pages = new List<Image>();
        // Pages past the 50th are dropped without notice.
        for (uint n = 0; n < doc.PageCount && n < 50; n++)
        using (var page = doc.GetPage(n))
        {
            // размер страницы дан в DIP (96 на дюйм), растр нужен в 300 точек на дюйм
            var export = (uint)Math.Round(page.Size.Width * 300.0 / 96.0);
            using var stream = new InMemoryRandomAccessStream();
            // Only the width is given, so the height follows the page's aspect ratio. Example: an
            // A4 width of 793.7 DIP gives round(2480.3) = 2480 pixels.
            await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = export });
            var png = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(png);
            // The MemoryStream is left undisposed because GDI+ reads from the stream for the
            // Bitmap's lifetime.
            var bmp = (Bitmap)Image.FromStream(new MemoryStream(png));
            // Tags the bitmap with the 300 dpi it was rendered at.
            bmp.SetResolution(300, 300);
            pages.Add(bmp);
        }
        return pages;
    }

    /// <summary>
    /// Maps exceptions to the short texts that Report sends. TaskCanceledException also covers the
    /// 90-second download timeout.
    /// </summary>
    private static string Human(Exception ex) => ex switch
    {
        PrintFailure f => f.Message,
        HttpRequestException or TaskCanceledException => "нет связи с сервером листа",
        System.Drawing.Printing.InvalidPrinterException => "нет принтера по умолчанию",
        System.ComponentModel.Win32Exception w => "принтер не принял задание: " + w.Message,
        _ => ex.GetType().Name + ": " + ex.Message
    };

    /// <summary>Сообщает серверу итог печати; ошибки связи не мешают.</summary>
    private static void Report(string url, string? err)
    {
        try
        {
            // The query holds the machine name and, on failure, the error cut to 110 characters,
            // giving something like "pc=PC-7&err=...".
            var qs = $"pc={Uri.EscapeDataString(Environment.MachineName)}"
                + (err is null ? "" : "&err=" + Uri.EscapeDataString(err.Length > 110 ? err[..110] : err));
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // Any failure, including the 20-second timeout, is swallowed, so the exit code depends
            // only on the print result.
            http.GetAsync(url + "/printed?" + qs).GetAwaiter().GetResult().Dispose();
        }
        catch { }
    }

    /// <summary>Регистрирует схему в HKCU с запуском "exe" "%1" и разрешает её в браузерах.</summary>
    public static void Register(string exe)
    {
        try
        {
            // Written under the current user's classes, so registering the handler needs no
            // elevation.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)!;
            key.SetValue("", "URL:NORRORIO Print");
            // An empty "URL Protocol" value marks the key as a URL scheme handler for the shell.
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command")!;
            var want = $"\"{exe}\" \"%1\"";
            // The command is written only when it differs, so repeat runs leave an equal value
            // untouched.
            if (!string.Equals(cmd.GetValue("") as string, want))
                cmd.SetValue("", want);
        }
        catch { }
        // Runs even when registration threw.
        AllowInBrowsers(true);
    }

    public static void Unregister()
    {
        // Passing false means a missing key does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Scheme, false); }
        catch { }
        AllowInBrowsers(false);
    }

    /// <summary>Чужие записи политики сохраняются. Битый JSON при выключении не трогается,
    /// при включении заменяется новым списком.</summary>
    internal static string? MergePolicy(string? current, bool on)
    {
        JsonArray arr;
        try
        {
            // A blank or missing value starts as an empty list. JSON that is not an array is
            // handled like broken JSON.
            arr = JsonNode.Parse(string.IsNullOrWhiteSpace(current) ? "[]" : current)
                as JsonArray ?? throw new FormatException();
        }
        catch
        {
            if (!on) return current;
            arr = [];
        }
        // Removes every entry for this scheme, duplicates included, before adding one back, so
        // repeated calls keep a single entry. ToList is needed because the array cannot change
        // while it is being enumerated.
        foreach (var o in arr.OfType<JsonObject>().Where(o => (string?)o["protocol"] == Scheme).ToList())
            arr.Remove(o);
        if (on) arr.Add(new JsonObject { ["protocol"] = Scheme, ["allowed_origins"] = new JsonArray(Origin) });
        // Example: an array holding only another protocol's entry, with on=false, comes back
        // without change. An array left empty returns null, which makes the caller delete the
        // value.
        return arr.Count == 0 ? null : arr.ToJsonString();
    }

    /// <summary>Прописывает или убирает политику AutoLaunchProtocolsFromOrigins для Edge
    /// и Chrome в HKLM и HKCU, чтобы ссылки с сервера открывали схему без запроса.</summary>
    internal static void AllowInBrowsers(bool on)
    {
        // HKLM writes generally need elevation. Each failure is logged with its exception type,
        // and the loop moves on to the next key.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var rel in PolicyKeys)
            {
                try
                {
                    // Turning on creates missing keys. Turning off only opens existing ones, and
                    // an absent key is skipped without a log line.
                    using var key = (on ? root.CreateSubKey(rel, true) : root.OpenSubKey(rel, true));
                    if (key is null) continue;
                    var v = MergePolicy(key.GetValue("AutoLaunchProtocolsFromOrigins") as string, on);
                    if (v is null) key.DeleteValue("AutoLaunchProtocolsFromOrigins", false);
                    else key.SetValue("AutoLaunchProtocolsFromOrigins", v, RegistryValueKind.String);
                    PolicyLog.Add($@"{(root == Registry.LocalMachine ? "HKLM" : "HKCU")}\{rel} {(on ? "ok" : "removed")}");
                }
                catch (Exception e)
                {
                    PolicyLog.Add($@"{(root == Registry.LocalMachine ? "HKLM" : "HKCU")}\{rel} {e.GetType().Name}");
                }
            }
    }
}

/// <summary>
/// Marks errors whose message is already user text, which Human passes through unchanged.
/// </summary>
internal sealed class PrintFailure(string message) : Exception(message);
