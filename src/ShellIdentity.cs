using Microsoft.Win32;

namespace CyraLor;

/// <summary>
/// Process identity for the notification balloons. The process sets an explicit AppUserModelID
/// and registers its display name under HKCU, so the balloons carry the program's name rather
/// than the host's.
/// </summary>
internal static class ShellIdentity
{
    /// <summary>
    /// The same ID names the registry key and the process identity, so the two must match.
    /// </summary>
    private const string Id = "NORRORIO.Automatic";
    private const string KeyPath = @"Software\Classes\AppUserModelId\" + Id;

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>Must run before the first window is created.</summary>
    public static void Register()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            // DisplayName is the name the notification balloons show for this ID.
            key.SetValue("DisplayName", "CyraLor", RegistryValueKind.String);
            key.SetValue("ShowInSettings", 1, RegistryValueKind.DWord);
            // This runs only after the registry writes succeed; if they throw, the process keeps
            // the host's identity. Its return value is not checked.
            SetCurrentProcessExplicitAppUserModelID(Id);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // no HKCU write (a hardened profile): balloons keep the host's name;
            // everything else is unaffected
        }
    }

    /// <summary>Removes the registration left in HKCU\Software\Classes\AppUserModelId. Meant for
    /// uninstall only; never at runtime, so the balloons of a running session keep their name.
    /// </summary>
    public static void Unregister()
    {
        // A missing key is not an error, so a repeat uninstall or a never-registered profile
        // passes quietly.
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // nothing to clean — same tolerance as Register
        }
    }
}
