using System.Diagnostics;

namespace CyraLor;

/// <summary>Self-update. The signed manifest is fetched from the cabinet the tool talks to
/// (the user's own choice of backend) — &lt;server&gt;/downloads/version.json.
/// Swap = download → verify size+hash+signature → RUN the new exe in "apply" mode, which
/// waits for the running copy to exit, copies itself over the install path and relaunches.
/// Any failure before the swap leaves the old binary untouched.</summary>
internal static class Updater
{
    internal const bool AutoUpdateDefault = true;

    /// <summary>Why the LAST update refused, human-readable. Set just before we leave quietly
    /// so the next manual "Обновить" can say what actually happened. Never the raw exception
    /// text.</summary>
    internal static string? LastError;
    /// <summary>
    /// True while an InstallAsync call holds the gate.
    /// </summary>
    internal static bool Busy => gate.CurrentCount == 0;
    private static Uri Artifact(AutomaticRelease info)
    {
        var signed = new Uri(info.Url);
        // For a loopback server, the host comes from the local server and only the path comes from
        // the signed URL. Any other server uses the signed URL unchanged.
        return Uri.TryCreate(Program.ServerArg, UriKind.Absolute, out var server) && server.IsLoopback
            ? new Uri(server, signed.AbsolutePath)
            : signed;
    }
    internal static string Root => Path.Combine(Program.StateDir, "updates");
    /// <summary>The public half of the key that signs every published manifest, embedded
    /// in the exe at build time. Never read from disk: a swapped cabinet or a poisoned
    /// mirror cannot move the trust anchor.</summary>
    private static string PublicKey()
    {
        // A build without the embedded key cannot verify anything and throws here.
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CyraLor.UpdatePublicKey.pem")
            ?? throw new InvalidDataException("Missing update trust anchor");
        using var reader = new StreamReader(s);
        return reader.ReadToEnd();
    }
    internal static void VerifyLocal(string manifest, string exe)
    {
        var info = AutomaticRelease.Verify(File.ReadAllText(manifest), PublicKey());
        // The manifest must describe exactly the running version, not just any signed release.
        if (info.Version != Version.Parse(Program.Version)) throw new InvalidDataException("Version mismatch");
        info.VerifyFile(exe);
    }
    /// <summary>
    /// With redirects off, a 3xx response is not followed and fails EnsureSuccessStatusCode.
    /// </summary>
    private static HttpClient Http(TimeSpan timeout) => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout };

    /// <summary>Ask the cabinet what's current.</summary>
    internal static async Task<AutomaticRelease> FetchAsync(Uri server)
    {
        var url = new Uri(server, "/downloads/version.json");
        if (url.Scheme != "https" && !url.IsLoopback) throw new InvalidDataException("Update feed requires HTTPS");
        using var http = Http(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync();
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // The cap is checked before each write: a manifest of exactly 16,384 bytes passes, and
            // one more byte throws.
            if (data.Length + read > 16_384) throw new InvalidDataException("Update manifest too large");
            data.Write(buffer, 0, read);
        }
        return AutomaticRelease.Verify(System.Text.Encoding.UTF8.GetString(data.ToArray()), PublicKey());
    }

    /// <summary>The newer release, or null when this one is current.</summary>
    public static async Task<AutomaticRelease?> CheckAsync(Uri server)
    {
        var info = await FetchAsync(server);
        return info.Version > Version.Parse(Program.Version) ? info : null;
    }

    /// <summary>"Обновить / Позже". Says EXACTLY what would happen: install, close,
    /// relaunch — so nobody clicks thinking it's harmless while work is open.</summary>
    public static bool Ask(AutomaticRelease info, IWin32Window? owner)
    {
        using var d = new NorrorioDialog(L.T("Доступна версия ", "Version available: ") + info.Version,
            L.T("Обновление", "Update"),
            (L.En ? info.NotesEn : info.Notes) + "\n\n"
            + L.T("Сейчас установлена ", "Currently installed: ") + Program.Version + ". "
            + L.T("Программа перезапустится — сохраните работу в кабинете.",
                  "The app will restart — save your dashboard work."), 520);
        d.Add(L.T("Обновить", "Update"), DialogResult.Yes, primary: true);
        d.Add(L.T("Позже", "Later"), DialogResult.Cancel, primary: false);
        return d.ShowDialog(owner) == DialogResult.Yes;
    }

    public static async Task<bool> InstallAsync(AutomaticRelease info, IProgress<int>? progress = null, IProgress<string>? phase = null, bool quiet = false, bool tray = false)
    {
        // Zero timeout means no waiting: a second install during one in progress returns false at
        // once and leaves LastError as it was.
        if (!await gate.WaitAsync(0))
        {
            return false;
        }
        try
        {
        phase?.Report("verifying");
        // The result is re-derived from the signed manifest text, so only signed fields drive the
        // rest of the install.
        info = AutomaticRelease.Verify(info.Manifest, PublicKey());
        if (info.Version <= Version.Parse(Program.Version)) throw new InvalidDataException("Update is not newer");
        var dir = Path.Combine(Root, "staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "CyraLor.exe");
        phase?.Report("downloading");
        using (var http = Http(TimeSpan.FromMinutes(10)))
        using (var response = await http.GetAsync(Artifact(info), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // When Content-Length is absent, only the running byte count below enforces the signed
            // size.
            if (response.Content.Headers.ContentLength is { } length && length != info.Size)
                throw new InvalidDataException("Update size mismatch");
            using var src = await response.Content.ReadAsStreamAsync();
            // CreateNew in a fresh GUID directory means an existing file is never overwritten.
            using (var dst = new FileStream(exe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[65536];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    got += n;
                    if (got > info.Size) throw new InvalidDataException("Update exceeds signed size");
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    // A signed size of 0 never reaches this division, because any received byte
                    // throws at the size check first.
                    progress?.Report((int)(got * 100 / info.Size));
                }
            }
        }

        phase?.Report("verifying");
        info.VerifyFile(exe);
        // A signed exe isn't a working one: run the candidate to prove the new binary can
        // start BEFORE anything user-visible is replaced.
        if (!UpdateTransaction.Probe(exe, info.Version.ToString(3))) throw new InvalidDataException("Candidate startup probe failed");
        // The helper re-verifies from this sidecar beside its own exe.
        File.WriteAllText(Path.Combine(dir, "release.json"), info.Manifest);
        // Update the exact recorded executable of an installed copy; unmanaged runs update themselves.
        var target = Installer.IsInstalledCopy ? Installer.Exe : Environment.ProcessPath;
        var helperInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
        helperInfo.ArgumentList.Add("--apply-update");
        helperInfo.ArgumentList.Add(target!);
        helperInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        if (Program.ServerArg != null) { helperInfo.ArgumentList.Add("--server"); helperInfo.ArgumentList.Add(Program.ServerArg); }
        if (tray) helperInfo.ArgumentList.Add("--tray");
        phase?.Report("restart-required");
        // True means the helper is running. It waits up to 30 s for this PID to exit before
        // replacing anything.
        if (Process.Start(helperInfo) == null) throw new IOException("Update helper did not start");
        return true;
        }
        catch (Exception e)
        {
            // This is set even when quiet, so a later manual update can say why this one stopped.
            LastError = e is HttpRequestException or TaskCanceledException or IOException
                ? L.T("не удалось скачать файл, проверьте интернет", "the file could not be downloaded, check your connection")
                : L.T("файл обновления не прошёл проверку", "the update file failed verification");
            if (quiet) return false;
            var why = e is HttpRequestException or TaskCanceledException or IOException
                ? L.T("Не удалось скачать — проверьте интернет.", "Download failed — check your connection.")
                : L.T("Файл не прошёл проверку. Если повторится — напишите в поддержку NORRORIO.",
                      "The file failed verification. If it repeats, contact NORRORIO support.");
            NorrorioDialog.Notice(null, L.T("Обновление не установлено", "Update not installed"), L.T("Обновление", "Update"),
                why + " " + L.T("Текущая версия работает.", "The current version keeps working."),
                e.GetType().Name + ": " + e.Message);
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    private static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>The helper. Two hard requirements or we leave the install untouched:
    /// the target is OUR product's exe, and the old PROCESS is gone before
    /// we overwrite it (never race our own self).</summary>
    public static int Apply(string target, int oldPid)
    {
        string? result = null, ack = null;
        AutomaticRelease? info = null;
        var gateHeld = false;
        try
        {
            Directory.CreateDirectory(Root);
            // One updater at a time: the lock file is held exclusively until we return.
            using var mutex = new FileStream(Path.Combine(Root, "apply.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            target = Path.GetFullPath(target);
            if (!File.Exists(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || FileVersionInfo.GetVersionInfo(target).ProductName != "CyraLor")
                throw new InvalidDataException("Wrong installed product");
            // Only after the lock is taken and the target is checked does the catch below restart
            // the target or disable automatic updates.
            gateHeld = true;

            // The helper trusts neither the process that launched it nor the copy on disk:
            // it re-reads release.json beside its own exe, re-checks the signature and
            // re-hashes its own bytes before ANY targeted file operation. Without the
            // sidecar it fetches the manifest from the named cabinet or the default feed.
            var self = Environment.ProcessPath!;
            var rel = Path.Combine(Path.GetDirectoryName(self)!, "release.json");
            info = File.Exists(rel) ? AutomaticRelease.Verify(File.ReadAllText(rel), PublicKey())
                 : FetchAsync(new Uri(Program.ServerArg ?? "https://updates.example/")).GetAwaiter().GetResult();
            info.VerifyFile(self);
            // The helper's own version must equal the signed one, so a stale sidecar beside a
            // different exe is refused.
            if (info.Version != Version.Parse(Program.Version)) throw new InvalidDataException("Candidate version mismatch");
            // Build metadata after '+' is dropped before parsing, e.g. "1.4.2+abc" → 1.4.2.
            var current = Version.Parse(FileVersionInfo.GetVersionInfo(target).ProductVersion!.Split('+')[0]);
            // An equal version is refused too, so the same release cannot be replayed.
            if (info.Version <= current) throw new InvalidDataException("Update downgrade/replay rejected");
            // GetProcessById throws ArgumentException when no such process exists, and the catch
            // below treats that as already exited.
            try
            {
                using var old = Process.GetProcessById(oldPid);
                // A PID can be recycled. Install only after the exact old executable exits.
                if (!string.Equals(old.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Old process identity mismatch");
                if (!old.WaitForExit(30_000)) throw new IOException("Application is still running");
            }
            catch (ArgumentException) { }

            // Probe the candidate once more immediately before the replacement.
            if (!UpdateTransaction.Probe(self, info.Version.ToString(3))) throw new InvalidDataException("Candidate startup probe failed");
            var transDir = Path.Combine(Root, "transactions", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(transDir);
            result = Path.Combine(transDir, "result.json");
            ack = Path.Combine(transDir, "startup.json");
            // The transaction id in the name keeps successive updates from overwriting each
            // other's backups.
            var backup = target + ".previous-" + Path.GetFileName(transDir);
            // The "installing" state is recorded before the target is touched, so an interrupted
            // swap leaves a trace.
            UpdateTransaction.AtomicJson(result, new { state = "installing", version = info.Version.ToString(3), target, original = UpdateTransaction.Hash(target), candidate = info.Sha256 });
            var ok = UpdateTransaction.Run(self, target, backup,
                () =>
                {
                    var startInfo = Start(target);
                    startInfo.ArgumentList.Add("--updated");
                    startInfo.ArgumentList.Add("--update-receipt");
                    startInfo.ArgumentList.Add(ack);
                    using var started = Process.Start(startInfo) ?? throw new IOException("Updated application did not start");
                    // 240 polls × 250 ms = 60 s before the start is treated as failed.
                    for (var i = 0; i < 240; i++) // 1 minute
                    {
                        if (File.Exists(ack))
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ack));
                            var root = doc.RootElement;
                            // An acknowledgement counts only if it names this version and hash and
                            // the PID we started, that process is still alive, and the target
                            // still holds the candidate bytes. A stale or foreign startup.json is
                            // ignored.
                            if (root.GetProperty("version").GetString() == info.Version.ToString(3)
                                && root.GetProperty("sha256").GetString() == info.Sha256
                                && root.GetProperty("pid").GetInt32() == started.Id
                                && !started.HasExited
                                && UpdateTransaction.Hash(target) == info.Sha256) return true;
                        }
                        if (started.HasExited) break;
                        Thread.Sleep(250);
                    }
                    // The candidate is killed so that no running broken copy is left behind before
                    // the rollback replaces the target.
                    if (!started.HasExited) { started.Kill(); started.WaitForExit(10_000); }
                    return false;
                },
                // The binary came back but the update is broken: start the previous one AND
                // switch automatic updates off, so a fresh app doesn't repeat the same
                // upgrade-rollback loop.
                () =>
                {
                    Settings.DisableAutoUpdate(L.T("Версия ", "Version ") + info.Version.ToString(3)
                        + L.T(" не запустилась — возвращена прежняя", " did not start — previous one restored"));
                    Process.Start(Start(target));
                });
            UpdateTransaction.AtomicJson(result, new { state = ok ? "complete" : "rolled-back", version = info.Version.ToString(3), target, final = UpdateTransaction.Hash(target), backup = "not-modified" });
            // The uninstall entry is changed only when the recorded installed exe was the target.
            if (ok && string.Equals(target, Installer.Exe, StringComparison.OrdinalIgnoreCase))
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyraLor"))
                    key!.SetValue("DisplayVersion", Program.Version);
            // Exit codes: 0 complete, 3 rolled back, 2 error.
            return ok ? 0 : 3;
        }
        catch (Exception ex)
        {
            // Once a transaction exists, only the error is recorded. Before that, the old app is
            // started again, since nothing was replaced.
            if (result != null)
                UpdateTransaction.AtomicJson(result, new { state = "error", error = ex.GetType().Name });
            else if (gateHeld)
                try { Process.Start(Start(target)); } catch { }
            // A broken update must stop automatic updating, but the installed app stays usable.
            if (gateHeld) try { Settings.DisableAutoUpdate(L.T("Обновление не встало — прежняя версия на месте", "Update failed — current version kept")); } catch { }
            return 2;
        }
    }
    private static ProcessStartInfo Start(string target)
    {
        var info = new ProcessStartInfo(target) { UseShellExecute = false };
        info.ArgumentList.Add("--no-install");
        if (Program.TrayStart) info.ArgumentList.Add("--tray");
        if (Program.ServerArg != null)
        {
            info.ArgumentList.Add("--server");
            info.ArgumentList.Add(Program.ServerArg);
        }
        info.ArgumentList.Add("--lang");
        info.ArgumentList.Add(L.En ? "en" : "ru");
        return info;
    }
    internal static void Acknowledge(string path)
    {
        path = Path.GetFullPath(path);
        var allowed = Path.GetFullPath(Path.Combine(Root, "transactions")) + Path.DirectorySeparatorChar;
        // It only writes a startup.json under Root\transactions. Any other path returns silently.
        if (!path.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path) != "startup.json") return;
        // These are the values the health check compares: the running exe's hash and this
        // process's PID.
        UpdateTransaction.AtomicJson(path, new { version = Program.Version, sha256 = UpdateTransaction.Hash(Environment.ProcessPath!), pid = Environment.ProcessId, state = "native-window-ready" });
    }
}

internal static class UpdateTransaction
{
    internal static string Hash(string p) { using var f = File.OpenRead(p); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant(); }
    internal static void AtomicJson(string path, object value)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value));
        // Writing to a temp file and then moving it means a poller never reads half-written JSON.
        File.Move(temp, path, true);
    }
    internal static void Replace(string candidate, string target, string backup)
    {
        // The stage name is unique per call, so a stage file left by an earlier interrupted run
        // cannot block File.Copy with overwrite off.
        var stage = target + ".stage-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(candidate, stage, false);
            if (Hash(stage) != Hash(candidate)) throw new IOException("Staged bytes changed");
            // The stage file sits beside the target, so both are on one volume, which File.Replace
            // needs. The old target is moved to the backup in the same call.
            File.Replace(stage, target, backup, true);
        }
        finally { if (File.Exists(stage)) File.Delete(stage); }
    }
    internal static bool Run(string candidate, string target, string backup, Func<bool> health, Action restoreStart)
    {
        // This hash is taken before the swap, because after Replace the only copy of these bytes
        // is the backup.
        var originalHash = Hash(target);
        Replace(candidate, target, backup);
        // A false health result is turned into an exception so that it takes the same rollback
        // path as a health check that throws.
        try { if (health()) return true; throw new IOException("Updated application did not acknowledge startup"); }
        catch
        {
            // Recovery only copies back bytes that still hash to the pre-swap target. Otherwise it
            // throws, and Apply's catch records "error" instead of restoring unknown content.
            if (Hash(backup) != originalHash) throw new IOException("Recovery backup changed; automatic recovery stopped");
            // The rollback copies from the backup instead of moving it, so the backup file is left
            // as it was. The broken candidate lands at backup + ".failed".
            Replace(backup, target, backup + ".failed");
            restoreStart();
            return false;
        }
    }
    internal static bool Probe(string exe, string version)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--update-probe"); info.ArgumentList.Add(version);
        using var p = Process.Start(info) ?? throw new IOException("Could not start candidate probe");
        // A probe that runs past 30 s is killed and counts as a failure.
        if (!p.WaitForExit(30_000)) { p.Kill(); return false; }
        return p.ExitCode == 0;
    }
}
