using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyraLor;

/// <summary>
/// Одно окно на сервер: экран привязки, офлайн-плашка или кабинет в WebView2. Крестик прячет окно
/// в трей; программа живёт там, пока её не закроют из меню трея.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly CabinetClient api;
    private readonly Uri server;
    private readonly Settings settings = Settings.Load();
    private readonly LinkScreen link = new();
    private readonly OfflineScreen offline = new();
    private WebView2? web;
    private Task? webReady;
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu = new() { Renderer = new TrayRenderer(), Font = Theme.Body(10) };
    /// <summary>
    /// A label, so TrayRenderer paints it in the colour its Tag holds.
    /// </summary>
    private readonly ToolStripLabel updateLine = new();
    private readonly ToolStripMenuItem autoUpdate, autostart, unlink;
    private readonly System.Windows.Forms.Timer updates = new() { Interval = 6 * 60 * 60 * 1000 };
    private readonly bool updatedJustNow, updateNow;
    private string? token, user;
    private CabinetClient.DeviceCode? device;
    private CancellationTokenSource? linking;
    private Task? attempt;
    /// <summary>
    /// Seconds until the offline screen retries by itself: 15, doubled after each miss up to five
    /// minutes, back to 15 after any answer.
    /// </summary>
    private int backoff = 15;
    /// <summary>
    /// --tray: Application.Run's first Show is swallowed, the window stays in the tray.
    /// </summary>
    private bool hidden;
    private bool started;

    private static string NoAnswer => L.T("Кабинет не ответил.", "The dashboard did not answer.");

    public MainForm(CabinetClient api, bool tray, bool updatedJustNow, bool updateNow)
    {
        this.api = api;
        server = api.Server;
        this.updatedJustNow = updatedJustNow;
        this.updateNow = updateNow;
        hidden = tray || Program.TrayStart;
        Text = "CyraLor";
        Icon = Program.AppIcon;
        BackColor = Theme.Bg;
        AutoScaleMode = AutoScaleMode.Dpi;
        Theme.DarkTitle(this);
        ClientSize = new Size(Theme.S(1100), Theme.S(760));
        MinimumSize = new Size(Theme.S(420), Theme.S(480));
        StartPosition = FormStartPosition.CenterScreen;
        // The last place, unless no screen shows it any more (a monitor was unplugged).
        if (settings.Bounds is [var x, var y, var w, var h] && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h))))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(x, y, w, h);
        }
        if (settings.Maximized) WindowState = FormWindowState.Maximized;
        Controls.Add(link);
        Controls.Add(offline);
        offline.Visible = false;

        link.OpenBrowser.Click += (_, _) => { if (device != null) Program.OpenInBrowser(L.Url(device.VerificationUriComplete)); };
        link.OpenHere.Click += async (_, _) => { if (device is { } d) { await ShowWeb(); web!.CoreWebView2!.Navigate(L.Url(d.VerificationUriComplete)); } };
        link.NewCode.Click += (_, _) => _ = Link();
        // Без аккаунта человек сначала входит в проект в браузере, потом привязывает компьютер.
        link.OpenProject.Click += (_, _) =>
        {
            if (ProjectLaunch.Read(Program.StateDir) is { } code) Program.OpenInBrowser(L.Url(new Uri(server, ProjectLaunch.CabinetPath(code)).AbsoluteUri));
        };
        offline.Retry.Click += (_, _) => _ = Begin();
        offline.RetryDue += () => _ = Begin();

        autoUpdate = new ToolStripMenuItem(L.T("Обновлять автоматически", "Update automatically"), null, (_, _) => ToggleAutoUpdate());
        autostart = new ToolStripMenuItem(L.T("Запускать вместе с Windows", "Start with Windows"), null, (_, _) => Installer.SetAutostart(!Installer.Autostart));
        unlink = new ToolStripMenuItem(L.T("Отвязать компьютер", "Unlink this computer"), null, async (_, _) => await Unlink());
        updateLine.Click += async (_, _) => { menu.Close(); await CheckUpdate(quiet: false, ask: true); };
        menu.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripMenuItem(L.T("Открыть кабинет", "Open the dashboard"), null, (_, _) => Reveal()),
            new ToolStripMenuItem(L.T("Записать рутину…", "Record a routine…"), null, async (_, _) => await Routine.RunAsync(this, api, token, settings.ProjectId, this.tray!)),
            new ToolStripSeparator(),
            updateLine, autoUpdate, autostart,
            new ToolStripSeparator(),
            new ToolStripMenuItem(L.T("О программе", "About"), null, (_, _) => NorrorioDialog.About(server, user, Diagnostics)),
            unlink,
            new ToolStripMenuItem(L.T("Выход", "Exit"), null, (_, _) => Application.Exit()),
        });
        // Every opening reads the state afresh: the registry, the settings, the link.
        menu.Opening += (_, _) => MenuState();
        this.tray = new NotifyIcon { Icon = Program.AppIcon, Text = "CyraLor", ContextMenuStrip = menu, Visible = true };
        this.tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Reveal(); };
        updates.Tick += (_, _) => { if (settings.AutoUpdateOn) _ = CheckUpdate(quiet: true, ask: false); };
    }

    protected override void SetVisibleCore(bool value)
    {
        if (hidden && value)
        {
            hidden = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
            // A hidden window is never shown, yet it is ready: Shown handlers (the update
            // receipt, the start below) must run, or an update started from the tray rolls back.
            BeginInvoke(() => OnShown(EventArgs.Empty));
        }
        base.SetVisibleCore(value);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // A window started in the tray gets a second Shown the first time it is opened.
        if (started) return;
        started = true;
        if (updatedJustNow)
        {
            settings.UpdateFound = null;
            settings.Save();
            tray.ShowBalloonTip(5000, "CyraLor", L.T("Обновлено до версии ", "Updated to version ") + Program.Version, ToolTipIcon.Info);
        }
        // One balloon per period with auto-update off, not one per start.
        if (settings.AutoUpdateOff is { } off && !settings.AutoUpdateNoticed)
        {
            settings.AutoUpdateNoticed = true;
            settings.Save();
            tray.ShowBalloonTip(8000, L.T("Автообновление выключено", "Auto-update is off"), off, ToolTipIcon.Warning);
        }
        switch (Program.Demo)
        {
            case "link":
                link.ShowCode("KBTR-7QXZ", 600);
                break;
            case "offline":
                Put(offline);
                offline.Arm(NoAnswer, 75, DateTime.UtcNow.AddMinutes(-42));
                break;
            default:
                updates.Start();
                if (settings.AutoUpdateOn || updateNow) _ = CheckUpdate(quiet: !updateNow, ask: false);
                _ = Begin();
                break;
        }
        if (Program.ShowTrayMenu)
        {
            // Filled before Show: Mono places the menu by its size before Opening changes it.
            MenuState();
            var area = Screen.PrimaryScreen.WorkingArea;
            menu.Show(new Point(area.Right - Theme.S(8), area.Bottom - Theme.S(8)), ToolStripDropDownDirection.AboveLeft);
        }
    }

    /// <summary>
    /// A second launch for this server (or a project link) brings the window up; a project start
    /// it remembered is taken up at once.
    /// </summary>
    public void ActivateFromLink()
    {
        Reveal();
        if (Program.Demo != null || ProjectLaunch.Read(Program.StateDir) is null) return;
        if (token is null) link.ShowProjectEntry(true);
        else _ = Dashboard();
    }

    /// <summary>
    /// Start and every retry: the stored token opens the dashboard, none starts linking. A retry
    /// while one is still waiting for an answer joins it.
    /// </summary>
    private Task Begin() => attempt is { IsCompleted: false } ? attempt
        : attempt = (token = TokenStore.Read(server)) is null ? Link() : Dashboard();

    private void Put(Control screen)
    {
        if (screen != offline) offline.Disarm();
        foreach (var c in new Control?[] { link, offline, web })
            if (c != null) c.Visible = c == screen;
    }

    private void Offline(string why)
    {
        Put(offline);
        offline.Arm(why, backoff, settings.LastOk);
        backoff = Math.Min(backoff * 2, 300);
    }

    private async Task Link()
    {
        if (Program.Demo != null) return;
        // A new code ends the polling of the old one.
        linking?.Cancel();
        var cts = linking = new CancellationTokenSource();
        device = null;
        link.ShowProjectEntry(ProjectLaunch.Read(Program.StateDir) != null);
        Put(link);
        try
        {
            var code = device = await api.StartAsync(cts.Token);
            backoff = 15;
            link.ShowCode(code.UserCode, code.ExpiresIn);
            for (int wait = code.Interval; ;)
            {
                await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token);
                var (t, name, slowDown) = await api.PollAsync(code.DeviceCodeValue, cts.Token);
                // slow_down: five seconds more per poll from now on (RFC 8628).
                if (slowDown) wait += 5;
                if (t is null) continue;
                TokenStore.Write(server, token = t);
                user = name;
                await Dashboard();
                return;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        // Declined or expired: the cabinet's words, on the link screen even if the verification
        // page was open in the window.
        catch (CabinetException e) { Put(link); link.ShowError(e.Message); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { Offline(NoAnswer); }
    }

    private async Task Dashboard()
    {
        if (Program.Demo != null) return;
        var start = ProjectLaunch.Read(Program.StateDir);
        try
        {
            // A pending project start makes the sign-in land on the project.
            var url = await api.WebTicketAsync(token!, start is null ? null : ProjectLaunch.CabinetPath(start), CancellationToken.None);
            if (url is null) { Relink(); return; }
            backoff = 15;
            settings.LastOk = DateTime.UtcNow;
            settings.Save();
            await ShowWeb();
            web!.CoreWebView2!.Navigate(L.Url(url));
            _ = Routine.FlushQueueAsync(api, token);
            // Only a project the cabinet lists for this account is kept; an answer without it
            // drops the start. No answer keeps it for the next time.
            if (start != null && await api.ProjectEntryAsync(token!, start, CancellationToken.None) is { } account)
            {
                if (ProjectLaunch.ApprovedProject(account) is { } id)
                    ProjectLaunch.Complete(Program.StateDir, start, () => { settings.ProjectId = id; settings.ProjectEntryCode = start; settings.Save(); });
                else ProjectLaunch.Cancel(Program.StateDir);
            }
            user = (await api.GetAsync(token!, "/project/connector/me", settings.ProjectId, CancellationToken.None))?["user"]?["name"]?.GetValue<string>() ?? user;
        }
        catch (RevokedException) { Relink(); }
        catch (CabinetException e) { Offline(e.Message); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { Offline(NoAnswer); }
    }

    /// <summary>
    /// The link was revoked in the cabinet: the token is no good any more.
    /// </summary>
    private void Relink()
    {
        TokenStore.Delete(server);
        token = user = null;
        _ = Link();
    }

    private async Task Unlink()
    {
        // The cabinet is told first; without an answer the local token goes anyway.
        if (token != null) await api.LogoutAsync(token);
        Reveal();
        Relink();
    }

    private async Task ShowWeb()
    {
        await (webReady ??= CreateWeb());
        Put(web!);
    }

    private async Task CreateWeb()
    {
        web = new WebView2 { Dock = DockStyle.Fill, ZoomFactor = settings.Zoom, Visible = false };
        Controls.Add(web);
        // The engine starts on the control's window handle, which a hidden control (or one in a
        // window kept in the tray) has not made yet.
        _ = web.Handle;
        await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Program.WebDataDir));
        web.CoreWebView2!.Settings.AreDevToolsEnabled = Program.Debug;
        // The cabinet's own pages stay in the window, any other address opens in the browser.
        web.NavigationStarting += (_, e) =>
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
                && (u.Scheme != server.Scheme || u.IdnHost != server.IdnHost || u.Port != server.Port))
            {
                e.Cancel = true;
                Program.OpenInBrowser(e.Uri);
            }
        };
        // The page could not reach the cabinet at all: the offline screen retries with a new ticket.
        web.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess && e.WebErrorStatus is CoreWebView2WebErrorStatus.CannotConnect or CoreWebView2WebErrorStatus.HostNameNotResolved
                    or CoreWebView2WebErrorStatus.Timeout or CoreWebView2WebErrorStatus.Disconnected)
                Offline(NoAnswer);
        };
        // Project pages asking for a new window open here; anything else in the browser.
        web.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (ProjectLaunch.IsProjectPage(server, Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) ? u : null)) web.CoreWebView2.Navigate(e.Uri);
            else Program.OpenInBrowser(e.Uri);
        };
    }

    private void Reveal()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = settings.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A hidden window saved its place when it was hidden.
        if (Visible)
        {
            // Maximized or minimized, RestoreBounds is the normal place to come back to.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.Bounds = [b.X, b.Y, b.Width, b.Height];
            settings.Maximized = WindowState == FormWindowState.Maximized;
            if (web != null) settings.Zoom = web.ZoomFactor;
            settings.Save();
        }
        // The cross hides to the tray; Exit in the tray menu, an update or Windows end the program.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!settings.TrayHintShown)
            {
                settings.TrayHintShown = true;
                settings.Save();
                tray.ShowBalloonTip(5000, "CyraLor", L.T("Программа работает в трее: щелчок по значку открывает окно, выход — в его меню.",
                    "The app keeps running in the tray: click the icon to open the window, exit from its menu."), ToolTipIcon.Info);
            }
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            linking?.Cancel();
            updates.Dispose();
            tray.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---- Обновления ---------------------------------------------------

    /// <summary>
    /// quiet: the start's and the timer's check, installing without a word while auto-update is
    /// on; ask: the tray line, «Обновить / Позже» first; neither: --update-now. True from
    /// InstallAsync means the helper is waiting for this process to end.
    /// </summary>
    private async Task CheckUpdate(bool quiet, bool ask)
    {
        if (Program.Demo != null) return;
        AutomaticRelease? release = null;
        try
        {
            release = await Updater.CheckAsync(server);
            settings.UpdateError = null;
        }
        catch (Exception e)
        {
            settings.UpdateError = e is HttpRequestException or TaskCanceledException or IOException
                ? L.T("кабинет не ответил о версиях", "the dashboard gave no version")
                : L.T("ответ о версии не прошёл проверку", "the version answer failed verification");
        }
        settings.UpdateChecked = DateTime.UtcNow;
        settings.UpdateFound = release?.Version.ToString(3);
        settings.Save();
        // A restart in the middle of a routine recording would lose it; the next check installs.
        if (release is null || (quiet && (!settings.AutoUpdateOn || Routine.IsBusy))) return;
        if (ask && !Updater.Ask(release, Visible ? this : null)) return;
        if (await Updater.InstallAsync(release, quiet: quiet, tray: !Visible)) Application.Exit();
    }

    private void ToggleAutoUpdate()
    {
        settings.AutoUpdate = !settings.AutoUpdateOn;
        // Switched on again: the off period, and its one balloon, are over.
        if (settings.AutoUpdateOn) { settings.AutoUpdateOff = null; settings.AutoUpdateNoticed = false; }
        settings.Save();
        if (settings.AutoUpdateOn) _ = CheckUpdate(quiet: true, ask: false);
    }

    private void MenuState()
    {
        autoUpdate.Checked = settings.AutoUpdateOn;
        autostart.Checked = Installer.Autostart;
        unlink.Enabled = token != null;
        // The update line.
        updateLine.Tag = null;
        if (settings.AutoUpdateOff is { } off) { updateLine.Text = off; updateLine.Tag = Theme.Warning; }
        else if (settings.UpdateFound is { } v) { updateLine.Text = L.T("Установить версию ", "Install version ") + v; updateLine.Tag = Theme.Accent; }
        else if ((settings.UpdateError ?? Updater.LastError) is { } error) { updateLine.Text = L.T("Обновление: ", "Update: ") + error; updateLine.Tag = Theme.Warning; }
        else updateLine.Text = L.T("Версия ", "Version ") + Program.Version
            + (settings.UpdateChecked is { } t ? L.T(" · проверено ", " · checked ") + t.ToLocalTime().ToString("dd.MM HH:mm") : "");
    }

    /// <summary>
    /// «Сведения для поддержки» in About: what support asks first.
    /// </summary>
    private string Diagnostics() => string.Join(Environment.NewLine,
        "CyraLor " + Program.Version + " · " + Environment.OSVersion + " · " + Environment.MachineName,
        "Server: " + server + " · linked: " + (token is null ? "no" : user ?? "yes") + " · project: " + settings.ProjectId,
        "Last contact: " + settings.LastOk?.ToString("u"),
        "Update: auto " + settings.AutoUpdateOn + " · checked " + settings.UpdateChecked?.ToString("u") + " · found " + settings.UpdateFound
            + " · " + (settings.AutoUpdateOff ?? settings.UpdateError ?? Updater.LastError));
}
