using System.IO.Compression;
using System.Text.Json;

namespace CyraLor;

/// <summary>
/// Built only by Verify after the manifest's identity, fields and RSA signature pass. Manifest
/// keeps the raw text that was verified.
/// </summary>
internal sealed record AutomaticRelease(Version Version, string Url, string Sha256, long Size, string Notes, string NotesEn, string Manifest)
{
    internal const string Schema = "norrorio.automatic.release/1";
    internal const long Limit = 512L * 1024 * 1024;
    /// <summary>
    /// The order and set here define the signed payload. Changing either makes every existing
    /// signature fail. The signature fields themselves are excluded.
    /// </summary>
    internal static readonly string[] SignedFields = new[]
    {
        "schema","product","platform","channel","version","url","sha256","size","notes","notes_en",
    };
    /// <summary>
    /// Rounds up to whole mebibytes, e.g. 1 byte gives 1 and 1048577 bytes give 2.
    /// </summary>
    public int SizeMb => (int)Math.Ceiling(Size / 1048576.0);

    /// <summary>
    /// Header line, then one key=value line per signed field, joined by newlines with no trailing
    /// newline. Size is written with invariant digits, e.g. "size=1048576".
    /// </summary>
    internal static byte[] Payload(JsonElement j) =>
        System.Text.Encoding.UTF8.GetBytes("CYRALOR_UPDATE_V1\n" +
            string.Join("\n", SignedFields.Select(k => k + "=" + (k == "size" ? j.GetProperty(k).GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture) : j.GetProperty(k).GetString()))));

    internal static AutomaticRelease Verify(string raw, string publicPem)
    {
        if (raw.Length > 16384) throw new InvalidDataException("Update manifest is too large");
        using var doc = JsonDocument.Parse(raw);
        var j = doc.RootElement;
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Duplicate names are rejected so each field has exactly one value to both sign and read.
        foreach (var p in j.EnumerateObject()) if (!names.Add(p.Name)) throw new InvalidDataException("Duplicate update field");
        // Every signed string field must be present and be a string. Control characters, including
        // newlines, are refused because the payload is newline-separated.
        foreach (var f in SignedFields.Where(k => k != "size"))
            if (j.GetProperty(f).GetString() is not string s || s.Any(char.IsControl)) throw new InvalidDataException("Invalid update field: " + f);
        if (j.GetProperty("schema").GetString() != Schema || j.GetProperty("product").GetString() != "cyralor" ||
            j.GetProperty("platform").GetString() != "windows-x64" || j.GetProperty("channel").GetString() != "stable")
            throw new InvalidDataException("Wrong update identity");
        var vs = j.GetProperty("version").GetString()!; var url = j.GetProperty("url").GetString()!;
        var sha = j.GetProperty("sha256").GetString()!; var size = j.GetProperty("size").GetInt64();
        if (!System.Text.RegularExpressions.Regex.IsMatch(vs, @"^\d+\.\d+\.\d+$") || !Version.TryParse(vs, out var v))
            throw new InvalidDataException("Invalid update version");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https" || u.UserInfo.Length != 0 || u.Fragment.Length != 0)
            throw new InvalidDataException("Update requires HTTPS");
        // Only lowercase hex is accepted here. VerifyFile compares case-insensitively because
        // Convert.ToHexString returns uppercase.
        if (!System.Text.RegularExpressions.Regex.IsMatch(sha, "^[a-f0-9]{64}$") || size is < 1 or > Limit)
            throw new InvalidDataException("Invalid update artifact");
        if (j.GetProperty("signature_algorithm").GetString() != "rsa-pss-sha256") throw new InvalidDataException("Unknown update signature");
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(publicPem);
        // Keys under 3072 bits are refused even when the signature matches.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(Payload(j), Convert.FromBase64String(j.GetProperty("signature").GetString()!),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pss))
            throw new System.Security.Cryptography.CryptographicException("Update signature mismatch");
        return new AutomaticRelease(v, url, sha, size, j.GetProperty("notes").GetString()!, j.GetProperty("notes_en").GetString()!, raw);
    }

    internal void VerifyFile(string path)
    {
        using var f = File.OpenRead(path);
        // The length check comes first, so a file of the wrong size is never hashed.
        if (f.Length != Size || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            throw new System.Security.Cryptography.CryptographicException("Update file hash/size mismatch");
    }
}
