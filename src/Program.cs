/*
 * Handles startup: each command-line mode is checked in a fixed order, and most modes exit with a
 * code before any window opens. The order is project links, print redirection, print registration
 * and test, update probe, verify and apply, record self-tests, preview dialogs, and install or
 * uninstall. Only then does one instance per server authority start the main form. ProjectLaunch
 * parses cyralor: links and keeps a pending project code in a file under StateDir, guarded by a
 * named mutex. It also registers the link scheme under HKCU. StateDir depends on ServerArg, so
 * ServerArg must be set before StateDir is first read.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Win32;
namespace CyraLor;
static class Program
{
    const string AppName = "CyraLor";
    // Per-cabinet-copy profile: NORRORIO Cabinet and NORRORIO Cabinet Dev keep their
    // own sign-in, WebView2 cache and settings instead of fighting over one.
    public static string StateDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NORRORIO", "Automatic",
        Uri.TryCreate(ServerArg, UriKind.Absolute, out var ep) && ep.IsLoopback ? "stand-" + ep.Port : "");
    public static string WebDataDir => Path.Combine(StateDir, "WebView2");
    /// <summary>
    /// Keeps three components, or "0.0.0" when the assembly has no version; --update-probe compares
    /// against this exact text.
    /// </summary>
    public static readonly string Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public static bool Debug { get; private set; }
    public static bool ShowTrayMenu { get; private set; }
    public static string? Demo { get; private set; }
    public static bool TrayStart { get; private set; }
    /// <summary>
    /// Raw --server text, not checked for scheme; StateDir and the protocol registration check at
    /// startup read it even when the server choice below rejects it.
    /// </summary>
    public static string ServerArg { get; private set; }
    public static Icon AppIcon { get; private set; } = SystemIcons.Application;
    [STAThread]
    static int Main(string[] args)
    {
        var projectLink = args.FirstOrDefault(x => x.StartsWith("cyralor:", StringComparison.OrdinalIgnoreCase));
        var projectStart = projectLink == null ? null : ProjectLaunch.Parse(projectLink);
        if (projectLink is not null && (args.Length != 1 || projectStart is null))
            return 2;

        // Checked before any WinForms setup; the whole argument is handed to PrintJob.Run, whose
        // result becomes the exit code.
        var redirected = args.FirstOrDefault(x => x.StartsWith("norrorio-print:", StringComparison.OrdinalIgnoreCase));
        if (redirected is not null)
            return PrintJob.Run(redirected);
        if (args.Length == 2 && (args[0] == "--print-register" || args[0] == "--print-unregister")) {
            if (args[0] == "--print-register") PrintJob.Register(Environment.ProcessPath!);
            else PrintJob.Unregister();
            // The second argument is a file path that receives PrintJob.PolicyLog after either
            // action.
            File.WriteAllLines(args[1], PrintJob.PolicyLog);
            return 0;
        }
        if (args.Length == 4 && args[0] == "--print-test") {
            // Sends the bytes of the file named by args[1] with the two further arguments; any
            // failure prints its message and exits with 1.
            try { PrintJob.Print(File.ReadAllBytes(args[1]), "NORRORIO print-test", args[2], args[3]); return 0; }
            catch (Exception x) { Console.Error.WriteLine(x.Message); return 1; }
        }
        ApplicationConfiguration.Initialize();
        // Flags are looked up in this lower-cased copy, while values are read from args at the
        // same index to keep their case; --demo and --show values come from probe and are
        // therefore lower case.
        var probe = args.Select(x => x.ToLowerInvariant()).ToList();
        var updateProbe = probe.IndexOf("--update-probe");
        if (updateProbe >= 0)
            return updateProbe + 1 < args.Length && args[updateProbe + 1] == Version ? 0 : 2;
        var verify = probe.IndexOf("--verify-update");
        if (verify >= 0) {
            try {
                // Both arguments must follow the flag; a missing argument or any exception from
                // VerifyLocal gives 2.
                if (verify + 2 >= args.Length) return 2;
                Updater.VerifyLocal(args[verify + 1], args[verify + 2]);
                return 0;
            } catch { return 2; }
        }
        Debug = probe.Contains("--debug");
        TrayStart = probe.Contains("--tray");
        ShowTrayMenu = probe.Contains("--show-tray");
        var demoIndex = probe.IndexOf("--demo");
        if (demoIndex >= 0 && demoIndex + 1 < probe.Count) Demo = probe[demoIndex + 1];
        L.Init(probe);
        try
        {
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyraLor.norrorio.ico");
            if (res != null) AppIcon = new Icon(res);
        }
        catch { }
        int sIdx = probe.IndexOf("--server");
        // Set here so that StateDir is correct before the project code is remembered further down.
        if (sIdx >= 0 && sIdx + 1 < args.Length) ServerArg = args[sIdx + 1];
        int applyIndex = probe.IndexOf("--apply-update");
        if (applyIndex >= 0 && applyIndex + 2 < args.Length && int.TryParse(args[applyIndex + 2], out int applyWaitId))
            return Updater.Apply(args[applyIndex + 1], applyWaitId);
        int targetIndex = probe.IndexOf("--record-target");
        if (targetIndex >= 0 && targetIndex + 1 < args.Length)
            return RecordSelfTest.Target(args[targetIndex + 1]);
        int recordIndex = probe.IndexOf("--selftest-record");
        if (recordIndex >= 0 && recordIndex + 1 < args.Length)
            return RecordSelfTest.Run(args[recordIndex + 1]);
        var server = new Uri("https://cabinet.norrorio.example/");
        int serverIndex = probe.IndexOf("--server");
        if (serverIndex >= 0 && serverIndex + 1 < args.Length
            && Uri.TryCreate(args[serverIndex + 1], UriKind.Absolute, out var chosenServer)
            && (chosenServer.Scheme == Uri.UriSchemeHttps || chosenServer.IsLoopback))
            server = chosenServer;
        int showIndex = probe.IndexOf("--show");
        // Opens one preview dialog and exits 0 without taking the single-instance mutex; an
        // unknown name also exits 0.
        if (showIndex >= 0 && showIndex + 1 < probe.Count)
        {
            if (probe[showIndex + 1] == "about") NorrorioDialog.About(server, null);
            else if (probe[showIndex + 1] == "record") Routine.AskConsent();
            else if (probe[showIndex + 1] == "record-review")
            {
                // A seven-step recording (N 0 to 6) built in memory only to fill the review
                // dialog.
                var sample = new Recorder("Заказ сети из письма в 1С");
                sample.Steps.Add(new Recorder.Step { N = 0, Ts = DateTime.UtcNow, Verb = "rec.start", App = "norrorio", Element = sample.Task });
                sample.Steps.Add(new Recorder.Step { N = 1, Ts = DateTime.UtcNow, Verb = "win.focus", App = "outlook", Window = "заказ <n> на <дата> - outlook" });
                sample.Steps.Add(new Recorder.Step { N = 2, Ts = DateTime.UtcNow, Verb = "clip.copy", App = "outlook", Values = { ["num"] = ["4512"] } });
                sample.Steps.Add(new Recorder.Step { N = 3, Ts = DateTime.UtcNow, Verb = "win.focus", App = "1cv8c", Window = "заказ покупателя (создание)" });
                sample.Steps.Add(new Recorder.Step { N = 4, Ts = DateTime.UtcNow, Verb = "field.change", App = "1cv8c", Element = "номер по данным клиента",
                    Values = { ["num"] = ["4512"] }, Fields = { "paste" } });
                sample.Steps.Add(new Recorder.Step { N = 5, Ts = DateTime.UtcNow, Verb = "ui.click", App = "1cv8c", Role = "button",
                    Element = "провести и закрыть" });
                sample.Steps.Add(new Recorder.Step { N = 6, Ts = DateTime.UtcNow, Verb = "rec.stop", App = "norrorio" });
                Routine.Review(sample);
            }
            else if (probe[showIndex + 1] == "install") Installer.Preview();
            else if (probe[showIndex + 1] == "update")
            {
                // Shown only when an update exists.
                var release = Updater.CheckAsync(server).GetAwaiter().GetResult();
                if (release != null) Updater.Ask(release, null);
            }
            return 0;
        }
        if (probe.Contains("--uninstall")) return Installer.Uninstall(server);
        if (probe.Contains("--install")) return Installer.Install(true, false) ? 0 : 1;
        // Written before the install offer and the mutex check, so the code stays on disk even
        // when this process exits early below.
        if (projectStart is not null) ProjectLaunch.Remember(StateDir, projectStart);
        // A double-clicked, not-yet-installed copy offers to put itself into
        // its place; an installed copy (or --no-install) goes straight to work.
        if (!probe.Contains("--no-install") && !probe.Contains("--server") && !Installer.IsInstalledCopy)
        {
            // null means the dialog was closed, true means the copy was installed, and false keeps
            // running this copy.
            var r = Installer.Offer();
            if (r is null) return 0;   // closed the dialog
            if (r == true)
            {
                // Starts the installed executable without arguments; the link itself is not passed
                // on.
                Process.Start(new ProcessStartInfo(Installer.Exe) { UseShellExecute = false });
                return 0;
            }
        }
        // Re-registered on every installed launch; the link scheme is claimed only when no
        // --server was given.
        if (Installer.IsInstalledCopy) { PrintJob.Register(Installer.Exe); if (ServerArg is null) ProjectLaunch.Register(Installer.Exe); }
        // The names include the server authority, so copies for different servers run side by
        // side; a second launch for the same server only signals the wake event and exits 0.
        using var mutex = new Mutex(true, @"Local\CyraLor-" + server.Authority, out bool created);
        using var wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CyraLor-wake-" + server.Authority);
        if (!created) { wakeEvent.Set(); return 0; }
        ShellIdentity.Register();
        var form = new MainForm(new CabinetClient(server), probe.Contains("--tray"),
            updatedJustNow: probe.Contains("--updated"), updateNow: probe.Contains("--update-now"));
        int receiptIndex = probe.IndexOf("--update-receipt");
        if (receiptIndex >= 0 && receiptIndex + 1 < args.Length)
            form.Shown += (_, _) => form.BeginInvoke(() => Updater.Acknowledge(args[receiptIndex + 1]));
        // The auto-reset event releases one wait per Set, and each wake marshals ActivateFromLink
        // to the UI thread; IsBackground lets the process end when Application.Run returns.
        var wake = new Thread(() => { while (wakeEvent.WaitOne()) form.BeginInvoke(() => form.ActivateFromLink()); }) { IsBackground = true };
        wake.Start();
        Application.Run(form);
        return 0;
    }
    public static void OpenInBrowser(string url)
    {
        // Failures to start the shell handler are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
static partial class ProjectLaunch
{
    const string Scheme = "cyralor";
    const string RegistryKey = @"Software\Classes\cyralor";
    const string CabinetHome = "/?for=automatic&app=1";
    static readonly Regex Link = new(@"\Acyralor://start/?\?norrorio_start/?=(c[0-9]{4,9})\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A "c" followed by 4 to 9 digits: c1234 passes, while c123 and "c1234\n" fail.
    /// </summary>
    static readonly Regex Code = new(@"\Ac[0-9]{4,9}\z", RegexOptions.CultureInvariant);

    public static string? Parse(string value)
    {
        var match = Link.Match(value);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static string? Validate(string? code)
        => code is not null && Code.IsMatch(code) ? code : null;

    /// <summary>
    /// For example, "c1234" gives "/?for=automatic&amp;app=1&amp;norrorio_start=c1234"; an invalid
    /// code throws ArgumentException.
    /// </summary>
    public static string CabinetPath(string code) => CabinetHome + "&norrorio_start=" + RequireCode(code);
    public static string DevicePath(string code) => "/project/connector/me?norrorio_start=" + RequireCode(code);
    static string RequireCode(string? code) => Validate(code) ?? throw new ArgumentException("Invalid project code.", nameof(code));

    /// <summary>
    /// True only when the page has the same scheme, IDN host and port as the server, has no user
    /// info, and is one of the four listed pages.
    /// </summary>
    public static bool IsProjectPage(Uri server, Uri? source)
        => source is not null && source.Scheme == server.Scheme
            && source.IdnHost == server.IdnHost && source.Port == server.Port
            && source.UserInfo.Length == 0
            && source.AbsolutePath is "/start.html" or "/svodum.html"
                or "/im-fresh.html" or "/auto.html";

    /// <summary>
    /// Returns entry_project_id only when it is a positive long that also appears as an "id" in
    /// "projects"; for example, {"entry_project_id":7,"projects":[{"id":3},{"id":7}]} gives 7, and
    /// any other shape gives null.
    /// </summary>
    public static long? ApprovedProject(JsonNode? account)
    {
        if (account is not JsonObject o || o["entry_project_id"] is not JsonValue idValue
            || !idValue.TryGetValue(out long id) || id <= 0
            || o["projects"] is not JsonArray projects) return null;
        return projects.Any(row => row is JsonObject p && p["id"] is JsonValue pv && pv.TryGetValue(out long pid) && pid == id)
            ? id : null;
    }

    static string IntentFile(string dir) => Path.Combine(dir, "project-start");

    /// <summary>The remembered project code, or null when there is none.</summary>
    public static string? Read(string dir) => File.Exists(IntentFile(dir)) ? Validate(File.ReadAllText(IntentFile(dir), Encoding.ASCII)) : null;

    /// <summary>
    /// Returns false for an invalid code, when the lock is not obtained within one second, or on an
    /// I/O or access error.
    /// </summary>
    public static bool Remember(string dir, string code)
    {
        if (!Code.IsMatch(code)) return false;
        return Update(dir, () =>
        {
            Directory.CreateDirectory(dir);
            // Writing to a unique temporary file and then moving it over the target means readers
            // see either the old code or the new one, never a partial write.
            var temporary = IntentFile(dir) + "." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporary, code, Encoding.ASCII);
                File.Move(temporary, IntentFile(dir), overwrite: true);
                return true;
            }
            finally { File.Delete(temporary); }
        });
    }

    /// <summary>
    /// saveProject runs under the lock only when the stored code equals this one, and the file is
    /// deleted afterwards; if saveProject throws an I/O or access error, the result is false and
    /// the file stays.
    /// </summary>
    public static bool Complete(string dir, string code, Action saveProject)
    {
        return Update(dir, () =>
        {
            if (Read(dir) != code) return false;
            saveProject();
            File.Delete(IntentFile(dir));
            return true;
        });
    }

    /// <summary>
    /// The result is discarded, so a missed lock leaves the file in place.
    /// </summary>
    public static void Cancel(string dir) => Update(dir, () => { File.Delete(IntentFile(dir)); return true; });

    static bool Update(string dir, Func<bool> operation)
    {
        // Hashing the upper-cased full path gives every process the same lock for one directory,
        // whatever the casing or relative form of the path.
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(dir).ToUpperInvariant())));
        using var guard = new Mutex(false, @"Local\CyraLor-project-start-" + suffix);
        bool owned;
        try { owned = guard.WaitOne(TimeSpan.FromSeconds(1)); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) return false;
        try { return operation(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally { guard.ReleaseMutex(); }
    }

    public static void Register(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
            key.SetValue("", "URL:CyraLor project");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command")!;
            // Windows then passes the link as the single argument that Main requires.
            command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Registry repair is retried on later launches.
        }
    }

    public static void Unregister(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey + @"\shell\open\command");
            // The key tree is removed only when the command points at this exe (compared
            // case-insensitively), so another copy's registration is left in place.
            if (string.Equals(key?.GetValue("") as string, "\"" + exe + "\" \"%1\"",
                StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }
}
