using System.Security.Cryptography;
using System.Text;

namespace CyraLor;

/// <summary>Токен привязки: один на сервер, в папке состояния, зашифрован для текущего
/// пользователя Windows (DPAPI).</summary>
internal static class TokenStore
{
    private static string FilePath(Uri server) => Path.Combine(Program.StateDir, "token-" + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(server.GetLeftPart(UriPartial.Authority).ToLowerInvariant())))[..16] + ".bin");

    /// <summary>Null when there is none or it cannot be decrypted by this user.</summary>
    public static string? Read(Uri server)
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath(server)), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    public static void Write(Uri server, string token)
    {
        Directory.CreateDirectory(Program.StateDir);
        File.WriteAllBytes(FilePath(server), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public static void Delete(Uri server)
    {
        try { File.Delete(FilePath(server)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
