using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace CyraLor.Tests;

/// <summary>The main window as Program makes it, against the cabinet stand-in; the message loop is
/// pumped by hand.</summary>
[Collection("Routine queue")]
public class MainFormTests(CabinetStandIn stand) : IClassFixture<CabinetStandIn>, IDisposable
{
    private readonly List<MainForm> forms = [];
    private readonly Loop loop = new();

    /// <summary>The window thread's queue for awaits, drained by Until. Mono's
    /// WindowsFormsSynchronizationContext posts to the first thread that made one, and xunit runs
    /// test classes on other threads: AutoInstall is off while a test runs.</summary>
    private sealed class Loop : SynchronizationContext
    {
        /// <summary>
        /// The queue is concurrent because awaited I/O can complete on pool threads, which post
        /// their continuations here.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> posts = new();
        public override void Post(SendOrPostCallback d, object? state) => posts.Enqueue((d, state));
        /// <summary>
        /// Run drains until the queue is empty, including posts made by the callbacks it runs. Send
        /// is not overridden, so it runs the callback at once.
        /// </summary>
        public void Run() { while (posts.TryDequeue(out var p)) p.Item1(p.Item2); }
    }

    private static void Set(string property, object? value) => typeof(Program).GetProperty(property)!.SetValue(null, value);

    /// <summary>A start for this server: its own StateDir, as --server gives it.</summary>
    private MainForm Start(Uri server, bool tray = false)
    {
        // AutoInstall is turned off before the form is created, so making controls does not
        // replace loop as this thread's context.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(loop);
        Set(nameof(Program.ServerArg), server.ToString());
        var form = new MainForm(new CabinetClient(server), tray, updatedJustNow: false, updateNow: false);
        forms.Add(form);
        form.Show();
        return form;
    }

    private void Until(Func<bool> done, int seconds = 30)
    {
        // Each round pumps window messages, then queued continuations, then sleeps 30 ms; the
        // assert ends the test once the deadline passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(30))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            loop.Run();
        }
    }

    private static T? Shown<T>(Form f) where T : Control => f.Controls.OfType<T>().FirstOrDefault(c => c.Visible);
    private static IEnumerable<string> Texts(Control c) => c.Controls.Cast<Control>().SelectMany(x => Texts(x).Prepend(x.Text));
    /// <summary>
    /// A shown window yields its visible LinkScreen, and a hidden one, as after a tray start, its
    /// single LinkScreen. The code is the first text in that screen's tree shaped like KBTR-7QXZ,
    /// or "" when there is none.
    /// </summary>
    private static string Code(MainForm f) => (f.Visible ? Shown<LinkScreen>(f) : f.Controls.OfType<LinkScreen>().Single()) is { } s ? Texts(s).FirstOrDefault(t => Regex.IsMatch(t, @"\A[A-Z0-9]{4}-[A-Z0-9]{4}\z")) ?? "" : "";
    /// <summary>
    /// The first Label in the stub WebView2 is its address bar, which holds the current URI and the
    /// zoom percentage.
    /// </summary>
    private static string Address(MainForm f) => Shown<WebView2>(f)?.Controls.OfType<Label>().First().Text ?? "";
    /// <summary>
    /// The tray menu is reached through MainForm's private tray field, and its items are found by
    /// their text in the current language.
    /// </summary>
    private static ToolStripItem Item(MainForm f, string ru, string en) =>
        ((NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!).ContextMenuStrip.Items
        .Cast<ToolStripItem>().Single(i => i.Text == L.T(ru, en));

    private static async Task Confirm(Uri server, string userCode, string action)
    {
        using var http = new HttpClient();
        // Not on the window's thread: the test holds it while it waits.
        (await http.PostAsync(new Uri(server, "/device"), new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = userCode, ["action"] = action })).ConfigureAwait(false)).EnsureSuccessStatusCode();
    }

    /// <summary>A person confirms or declines the next code the window shows.</summary>
    private string Confirmed(MainForm f, Uri server, string action, string old = "")
    {
        // Waiting for a code other than old skips the declined code that is still on screen after
        // a new one is asked for.
        Until(() => Code(f) != "" && Code(f) != old);
        // Blocking here works only because Confirm's continuation does not need this thread; the
        // code returned is the one just answered.
        Confirm(server, Code(f), action).GetAwaiter().GetResult();
        return Code(f);
    }

    [Theory]
    [InlineData("c12345", 12345L)]
    [InlineData("c99999", null)]
    public void FirstStartLinksByCodeAndTakesUpAnApprovedProjectStart(string approve, long? project)
    {
        var server = stand.Get("--approve", approve, "--interval", "1").Uri;
        Set(nameof(Program.ServerArg), server.ToString());
        // A project start is remembered in StateDir before the window opens. Linking must consume
        // it: Read then gives null, and the start is carried into the ticket address.
        ProjectLaunch.Remember(Program.StateDir, "c12345");
        var f = Start(server);
        var denied = Confirmed(f, server, "deny");
        Until(() => Texts(Shown<LinkScreen>(f)!).Any(t => t.Contains("отклонили")));
        // With that start still pending, the link screen shown after the decline offers
        // OpenProject.
        Assert.True(Shown<LinkScreen>(f)!.OpenProject.Visible);
        Shown<LinkScreen>(f)!.NewCode.PerformClick();
        Confirmed(f, server, "allow", denied);
        Until(() => Address(f).Contains("/ticket/") && ProjectLaunch.Read(Program.StateDir) is null);
        Assert.Contains("norrorio_start%3Dc12345", Address(f));
        Assert.NotNull(TokenStore.Read(server));
        // ProjectId is 12345 only when the server approves c12345; with c99999 it stays null.
        Assert.Equal(project, Settings.Load().ProjectId);
        Assert.False(Shown<WebView2>(f)!.CoreWebView2!.Settings.AreDevToolsEnabled);
        // No version.json on this stand-in: the check fails quietly and says so.
        Until(() => Settings.Load().UpdateError != null);
    }

    [Fact]
    public void RestartOpensTheDashboardKeepsItsPlaceUntilRevokedOrUnlinked()
    {
        var server = stand.Get("--interval", "1").Uri;
        var f = Start(server);
        Confirmed(f, server, "allow");
        Until(() => Address(f).Contains("/ticket/"));
        // The bounds and zoom set here must come back on the next start.
        f.Bounds = new Rectangle(50, 60, 700, 500);
        Shown<WebView2>(f)!.ZoomFactor = 1.5;
        f.Close();   // to the tray, with the one hint
        Assert.False(f.Visible || f.IsDisposed);
        Assert.True(Settings.Load().TrayHintShown);
        f.Dispose();

        // Program.Debug turns on DevTools for the second start only, and the finally resets it for
        // the other tests.
        Set(nameof(Program.Debug), true);
        try { f = Start(server); Until(() => Address(f).Contains("/ticket/")); }
        finally { Set(nameof(Program.Debug), false); }
        Assert.Equal(new Rectangle(50, 60, 700, 500), f.Bounds);
        Assert.Equal(1.5, Shown<WebView2>(f)!.ZoomFactor);
        Assert.True(Shown<WebView2>(f)!.CoreWebView2!.Settings.AreDevToolsEnabled);
        // Unlinking drops the stored token and brings back a new code.
        Item(f, "Отвязать компьютер", "Unlink this computer").PerformClick();
        Until(() => Code(f) != "");
        Assert.Null(TokenStore.Read(server));

        Confirmed(f, server, "allow");
        Until(() => Address(f).Contains("/ticket/"));
        // The server revokes the token without the window knowing. The next start must notice
        // this, clear the stored token and ask for a code.
        using (var http = new HttpClient()) http.PostAsync(new Uri(server, "/stand-in/revoke"), null).Result.EnsureSuccessStatusCode();
        f.Dispose();
        f = Start(server);
        Until(() => Code(f) != "");
        Assert.Null(TokenStore.Read(server));
    }

    [Fact]
    public void OfflineScreenRetriesUntilTheCabinetAnswers()
    {
        var port = CabinetStandIn.FreePort();
        var server = new Uri($"http://127.0.0.1:{port}/");
        Set(nameof(Program.ServerArg), server.ToString());
        // A LastOk one hour back gives the offline screen a last-contact line to show.
        new Settings { LastOk = DateTime.UtcNow.AddHours(-1) }.Save();
        var f = Start(server);
        Until(() => Shown<OfflineScreen>(f) != null);
        Assert.Contains(Texts(Shown<OfflineScreen>(f)!), t => t.Contains(L.T("Последняя связь", "Last contact")));
        // The fixture built the stand-in; this copy listens on the port the window already tried.
        var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Cabinet", "bin", "Release", "net10.0", "Cabinet.dll");
        using var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // Any exception here means the server is not listening yet.
            Until(() => { try { using var http = new HttpClient(); http.GetAsync(server).Wait(); return true; } catch { return false; } });
            Shown<OfflineScreen>(f)!.Retry.PerformClick();
            Until(() => Code(f) != "");
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void TrayStartIsHiddenAndALinkBringsUpTheWindowWithTheProjectEntry()
    {
        var server = stand.Get("--interval", "1").Uri;
        var f = Start(server, tray: true);
        Until(() => Code(f) != "");
        Assert.False(f.Visible);
        // Clicking the tray item turns automatic updates off in the saved settings.
        Item(f, "Обновлять автоматически", "Update automatically").PerformClick();
        Assert.False(Settings.Load().AutoUpdateOn);
        ProjectLaunch.Remember(Program.StateDir, "c12345");
        // With a start remembered, activation from a link shows the hidden window with the
        // OpenProject entry.
        f.ActivateFromLink();
        Assert.True(f.Visible);
        Assert.True(Shown<LinkScreen>(f)!.OpenProject.Visible);
    }

    [Theory]
    [InlineData("link")]
    [InlineData("offline")]
    public void DemoShowsItsScreenAndAsksNoServer(string demo)
    {
        Set(nameof(Program.Demo), demo);
        try
        {
            var f = Start(new Uri($"http://127.0.0.1:{CabinetStandIn.FreePort()}/"));
            // A fixed second of pumping is used, since no event marks a demo as ready; nothing
            // listens on the port.
            for (var i = 0; i < 50; i++) { Application.DoEvents(); loop.Run(); Thread.Sleep(20); }
            Assert.Equal(demo == "link" ? "KBTR-7QXZ" : "", Code(f));
            Assert.Equal(demo == "offline", Shown<OfflineScreen>(f) != null);
            // No update check ran, so UpdateChecked stays null.
            Assert.Null(Settings.Load().UpdateChecked);
        }
        finally { Set(nameof(Program.Demo), null); }
    }

    public void Dispose()
    {
        foreach (var f in forms) f.Dispose();
        // StateDir follows ServerArg, so it is deleted before ServerArg is reset.
        if (Directory.Exists(Program.StateDir)) Directory.Delete(Program.StateDir, true);
        Set(nameof(Program.ServerArg), null);
        SynchronizationContext.SetSynchronizationContext(null);
        WindowsFormsSynchronizationContext.AutoInstall = true;
    }
}
