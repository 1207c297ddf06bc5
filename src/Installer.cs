/*
 * Installs the running executable for the current user only, with every registry change made under
 * HKCU. Offer shows the dialog from Build and, on Yes, passes both checkbox states to Install.
 * Install copies the file into Dir, writes the Run value, registers with ProjectLaunch and
 * PrintJob, creates shortcuts and writes an Apps & Features entry. Uninstall asks for
 * confirmation, then revokes the stored token, removes those entries and shortcuts, and deletes
 * the folder through a delayed cmd process. Every dialog string comes from L.T, which returns
 * Russian until L.Init sets En.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace CyraLor;

/// <summary>Offers installation: copies the running file to
/// %LOCALAPPDATA%\Programs\CyraLor, adds a Start-menu shortcut, optional autostart
/// in Run, and an Apps&Features entry. No administrator rights — everything is per-user.</summary>
static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyraLor";
    const string AppName = "CyraLor";

    /// <summary>
    /// Dir is computed once; Exe, IsInstalledCopy, the Run value and the uninstall entry all derive
    /// from it, so they refer to the same folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyraLor");

    /// <summary>
    /// The installed file is always named CyraLor.exe, whatever the source file was called.
    /// </summary>
    public static string Exe => Path.Combine(Dir, "CyraLor.exe");
    static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CyraLor.lnk");
    static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CyraLor.lnk");

    /// <summary>True when this process is already running from the installed location.</summary>
    public static bool IsInstalledCopy => string.Equals(
        Path.GetDirectoryName(Environment.ProcessPath), Dir, StringComparison.OrdinalIgnoreCase);

    /// <summary>Shows the install dialog on its own; the answer is not acted on.</summary>
    public static void Preview()
    {
        using var dlg = Build(out _, out _);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Autostart starts checked and the desktop shortcut unchecked. The caller disposes the dialog
    /// and reads both boxes through the out parameters after ShowDialog returns.
    /// </summary>
    static NorrorioDialog Build(out System.Windows.Forms.CheckBox auto, out System.Windows.Forms.CheckBox desk)
    {
        var dlg = new NorrorioDialog(L.T("Установить CyraLor", "Install CyraLor"),
            L.T("Установка", "Install"),
            L.T("В вашу учётную запись Windows, без прав администратора.", "Into your Windows account, no administrator rights needed."),
            520);
        auto = dlg.Check(L.T("Запускать вместе с Windows (в трее)", "Start with Windows (in the tray)"), true);
        desk = dlg.Check(L.T("Ярлык на рабочем столе", "Desktop shortcut"), false);
        dlg.Add(L.T("Установить", "Install"), System.Windows.Forms.DialogResult.Yes, primary: true);
        dlg.Add(L.T("Без установки", "Run without installing"), System.Windows.Forms.DialogResult.No);
        return dlg;
    }

    /// <returns>null — don't ask this session; true/false — installed/declined.</returns>
    public static bool? Offer()
    {
        using var dlg = Build(out var auto, out var desk);
        var d = dlg.ShowDialog();
        if (d == System.Windows.Forms.DialogResult.Yes) return Install(auto.Checked, desk.Checked);
        // Any result other than Yes or No, such as closing the window, becomes null.
        return d == System.Windows.Forms.DialogResult.No ? false : null;
    }

    /// <summary>
    /// source defaults to the running process path. If it already equals Exe, the kill and copy are
    /// skipped and only registration, shortcuts and the uninstall entry are rewritten. Any
    /// exception shows a notice and returns false, and steps already done stay in place.
    /// </summary>
    public static bool Install(bool autostart, bool desktop, string? source = null)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            source ??= Environment.ProcessPath!;
            // Replacing the exe while an old copy runs is impossible (file lock), so other
            // running copies of the installed file are closed first.
            if (!string.Equals(source, Exe, StringComparison.OrdinalIgnoreCase))
            {
                // Only other CyraLor processes whose main module is exactly Exe are killed. Errors
                // reading or stopping one process are swallowed, so they don't abort the install.
                foreach (var p in Process.GetProcessesByName("CyraLor").Where(p => p.Id != Environment.ProcessId))
                    try { if (string.Equals(p.MainModule?.FileName, Exe, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } }
                    catch { }
                File.Copy(source, Exe, overwrite: true);
            }
            SetAutostart(autostart);
            ProjectLaunch.Register(Exe);
            PrintJob.Register(Exe);

            Shortcut(StartMenuLink, Exe);
            if (desktop) Shortcut(DesktopLink, Exe);

            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Program.Version);
            key.SetValue("Publisher", "NORRORIO");
            key.SetValue("DisplayIcon", Exe);
            key.SetValue("InstallLocation", Dir);
            key.SetValue("URLInfoAbout", "https://automatic.example/");
            // Apps & Features runs this command, which starts the installed copy with --uninstall.
            key.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
            // NoModify and NoRepair set to 1 hide the Modify and Repair actions for this entry.
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            return true;
        }
        catch (Exception ex)
        {
            NorrorioDialog.Notice(null, L.T("Установка не удалась", "Installation failed"),
                L.T("Установка", "Install"),
                L.T("Программа запустится без установки. Установить — запустите файл ещё раз.", "The app will run without installing. To install, run the file again."), ex.Message);
            return false;
        }
    }

    public static bool Autostart
    {
        // Reports only whether a value named AppName exists under Run, not whether it points at
        // Exe.
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(AppName) != null; }
    }

    public static void SetAutostart(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // The autostart entry launches the installed copy with --tray. DeleteValue with false
        // doesn't throw when the value is absent, so turning autostart off twice is harmless.
        if (on) key.SetValue(AppName, $"\"{Exe}\" --tray");
        else key.DeleteValue(AppName, false);
    }

    static void Shortcut(string link, string target)
    {
        // Mono answers NotImplementedException where Windows would give null.
        Type? shellType; try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { shellType = null; }
        // When WScript.Shell is unavailable no shortcut is made and nothing is thrown, so Install
        // can still succeed.
        if (shellType == null) return;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(link);
        sc.TargetPath = target;
        sc.WorkingDirectory = Path.GetDirectoryName(target);
        sc.Description = L.T("CyraLor — кабинет и подключения компании", "CyraLor — company workspace and connections");
        // The ",0" suffix selects the first icon resource inside the target file.
        sc.IconLocation = target + ",0";
        sc.Save();
    }

    /// <summary>
    /// Returns 0 whether the user cancels or the removal completes. server selects which stored
    /// token is revoked and deleted.
    /// </summary>
    public static int Uninstall(Uri server)
    {
        using (var dlg = new NorrorioDialog(L.T("Удалить CyraLor", "Uninstall CyraLor"),
            L.T("Удаление", "Uninstall"),
            L.T("Программа, ярлыки и автозапуск будут удалены, привязка компьютера к кабинету — снята.", "The app, shortcuts and autostart will be removed and this computer unlinked from the dashboard."), 520))
        {
            dlg.Add(L.T("Удалить", "Uninstall"), System.Windows.Forms.DialogResult.Yes, primary: true);
            dlg.Add(L.T("Отмена", "Cancel"), System.Windows.Forms.DialogResult.Cancel);
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.Yes) return 0;
        }

        var token = TokenStore.Read(server); if (token != null)
            new CabinetClient(server).LogoutAsync(token).Wait(TimeSpan.FromSeconds(10));
        TokenStore.Delete(server);
        SetAutostart(false);
        ProjectLaunch.Unregister(Exe);
        PrintJob.Unregister();
        ShellIdentity.Unregister();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        foreach (var link in new[] { StartMenuLink, DesktopLink })
            try { File.Delete(link); } catch { }
        // Removes the parent folder of Program.WebDataDir, not just WebDataDir itself; failures
        // are ignored.
        try { Directory.Delete(Path.GetDirectoryName(Program.WebDataDir)!, recursive: true); } catch { }

        // The running file can't delete itself while running — a detached cmd waits a couple
        // of seconds for this process to exit, then removes the folder.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{Dir}\"")
        { CreateNoWindow = true, UseShellExecute = false });
        return 0;
    }
}

/// <summary>Small RU/EN interface switch. The page follows the language through its own
/// `?lang` parameter.</summary>
static class L
{
    public static bool En { get; private set; }
    /// <summary>
    /// An explicit "--lang" pair wins, and only "en" selects English. A trailing --lang with no
    /// value falls through to the culture check, which picks English unless the UI language is ru,
    /// uk, be or kk.
    /// </summary>
    public static void Init(IList<string> args)
    {
        int i = args.IndexOf("--lang");
        if (i >= 0 && i + 1 < args.Count) { En = args[i + 1] == "en"; return; }
        string culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        En = culture is not ("ru" or "uk" or "be" or "kk");
    }
    /// <summary>
    /// Example: with En false, T("Установка", "Install") returns "Установка".
    /// </summary>
    public static string T(string ru, string en) => En ? en : ru;

    /// <summary>Adds ?lang=en; the page understands it as an explicit language.</summary>
    public static string Url(string url) => !En || string.IsNullOrEmpty(url) || url.Contains("lang=") ? url
        : url.Split('#', 2) is var p ? p[0] + (p[0].Contains('?') ? "&" : "?") + "lang=en" + (p.Length > 1 ? "#" + p[1] : "") : url;
}
