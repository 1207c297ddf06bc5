/*
 * Tests the jobs Program.Main starts and the rules under them. Some run in this process through
 * reflection and others launch the built executable. Answer queues a reply to the next dialog
 * before the call that shows it, because that call blocks until the dialog closes. Sign, DevKey
 * and Manifest build update manifests signed with the development key, which the tests then feed
 * to AutomaticRelease and to --verify-update. Other tests use the current user's registry, the
 * shared state directory and the process environment.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Polyfills;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Program state (StateDir, the Mono registry, L.En, Routine.QueueDir) is process-wide.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace CyraLor.Tests;

/// <summary>The jobs Program.Main starts by itself, and the rules under them.</summary>
public class ProgramTests
{
    /// <summary>
    /// The built program sits beside the test assembly; Start launches it and Probe reads it.
    /// </summary>
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyraLor.exe");
    private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Walks up one directory at a time until one holds stubs/update-dev-key.pem. Trimming the
    /// trailing separator makes each GetDirectoryName call move up a level instead of only dropping
    /// the separator.
    /// </summary>
    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "stubs", "update-dev-key.pem")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);

    /// <summary>
    /// Calls the non-public Program.Main in this process, so its state is the tests' state; an
    /// exception thrown inside arrives wrapped in TargetInvocationException.
    /// </summary>
    private static int Main(params string[] args) => (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    private static int Start(params string[] args)
    {
        var info = new ProcessStartInfo(Exe) { UseShellExecute = false };
        // ArgumentList passes each argument as one item, with no manual quoting.
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Fails the test rather than hanging if the child does not exit within 60 s; the exit code
        // is read only after that.
        Assert.True(p.WaitForExit(60_000));
        return p.ExitCode;
    }

    /// <summary>Answers the next NorrorioDialog that opens on this thread after looking at it.</summary>
    internal static List<string> Answer(DialogResult result, Action<Form>? act = null)
    {
        // Filled on the tick that finds the dialog, while the caller's dialog call is still open,
        // so read it only after that call returns.
        var seen = new List<string>();
        Application.DoEvents();   // Mono starts a Timer only on a thread that has a message queue
        // Polls every 150 ms; ticks run on this thread inside the dialog's modal message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // Nothing visible yet, so polling goes on. The last visible form is taken, so a dialog
            // opened over another is the one answered.
            if (Application.OpenForms.OfType<NorrorioDialog>().LastOrDefault(f => f.Visible) is not { } dialog) return;
            // Stops after the first match, so one Answer replies to exactly one dialog.
            timer.Dispose();
            // Records every control's Text depth-first, parents before children.
            void Walk(Control c) { foreach (Control x in c.Controls) { seen.Add(x.Text); Walk(x); } }
            Walk(dialog);
            act?.Invoke(dialog);
            // Setting DialogResult closes a modal form and makes ShowDialog return that value.
            dialog.DialogResult = result;
        };
        timer.Start();
        return seen;
    }

    internal static string Sign(JsonObject m, RsaKeyParameters key)
    {
        // The payload is taken before the signature fields are added, so they are not part of what
        // is signed; the object goes through text to become a JsonElement.
        var payload = AutomaticRelease.Payload(System.Text.Json.JsonDocument.Parse(m.ToJsonString()).RootElement);
        // PSS with SHA-256 for both the hash and the mask, and a 32-byte salt, the digest length.
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        m["signature_algorithm"] = "rsa-pss-sha256";
        // This mutates m as well as returning its text.
        m["signature"] = Convert.ToBase64String(signer.GenerateSignature());
        return m.ToJsonString();
    }

    /// <summary>
    /// Keeps only the base64 body of the PEM file, dropping # comment lines and the ----- armour
    /// lines, then decodes it as a private key.
    /// </summary>
    internal static RsaKeyParameters DevKey() => (RsaKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(
        File.ReadAllLines(Path.Combine(Root, "stubs", "update-dev-key.pem")).Where(l => !l.StartsWith("#") && !l.StartsWith("-----")))));

    /// <summary>
    /// The hash and size describe the given bytes, so VerifyFile can be checked against them;
    /// sha256 is lower-case hex.
    /// </summary>
    internal static JsonObject Manifest(string version, byte[] exe) => new()
    {
        ["schema"] = "norrorio.automatic.release/1", ["product"] = "cyralor", ["platform"] = "windows-x64", ["channel"] = "stable",
        ["version"] = version, ["url"] = "https://cabinet.norrorio.example/downloads/CyraLor.exe",
        ["sha256"] = Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant(), ["size"] = exe.Length, ["notes"] = "Исправления", ["notes_en"] = "Fixes",
    };

    [Fact]
    public void UpdateProbeAnswersOnlyForThisVersion()
    {
        // Probe must answer for the executable's own version, 1.0.0 here, and for no other.
        Assert.True(UpdateTransaction.Probe(Exe, "1.0.0"));
        Assert.False(UpdateTransaction.Probe(Exe, "9.9.9"));
    }

    [Fact]
    public void VerifyUpdateAcceptsTheSignedExeAndRefusesAChangedByte()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"))).FullName;
        var exe = File.ReadAllBytes(Exe);
        // Signed for the exact bytes of the built executable, so the first run must exit 0.
        File.WriteAllText(Path.Combine(dir, "m.json"), Sign(Manifest("1.0.0", exe), DevKey()));
        Assert.Equal(0, Start("--verify-update", Path.Combine(dir, "m.json"), Exe));
        // Flipping the low bit of the middle byte keeps the size but changes the hash; exit 2 is
        // expected.
        exe[exe.Length / 2] ^= 1;
        File.WriteAllBytes(Path.Combine(dir, "changed.exe"), exe);
        Assert.Equal(2, Start("--verify-update", Path.Combine(dir, "m.json"), Path.Combine(dir, "changed.exe")));
        // Edits only notes_en after signing, so the manifest fails its signature while the
        // executable is unchanged.
        File.WriteAllText(Path.Combine(dir, "m2.json"), File.ReadAllText(Path.Combine(dir, "m.json")).Replace("Fixes", "Fixed"));
        Assert.Equal(2, Start("--verify-update", Path.Combine(dir, "m2.json"), Exe));
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("product", "other")]
    [InlineData("channel", "beta")]
    [InlineData("version", "1.0")]
    [InlineData("url", "http://cabinet.norrorio.example/CyraLor.exe")]
    [InlineData("url", "https://user@cabinet.norrorio.example/CyraLor.exe")]
    [InlineData("sha256", "ABCDEF")]
    [InlineData("size", "0")]
    public void ManifestWithABadFieldIsRefusedEvenWhenSigned(string field, string value)
    {
        // Each row sets one field to a refused value, such as a two-part version, a short
        // upper-case hash, a zero size, or an http or user-info URL. Then it re-signs, so the
        // signature is valid and the failure must be the InvalidDataException of the field check.
        var m = Manifest("1.0.1", [1, 2, 3]);
        // size is a number in the manifest, so that row is written as a long.
        m[field] = field == "size" ? JsonValue.Create(long.Parse(value)) : JsonValue.Create(value);
        // The dev key must pair with src/UpdatePublicKey.pem, since the next test's good manifest
        // verifies against that file.
        Assert.Throws<InvalidDataException>(() => AutomaticRelease.Verify(Sign(m, DevKey()), File.ReadAllText(Path.Combine(Root, "src", "UpdatePublicKey.pem"))));
    }

    [Fact]
    public void ManifestSignatureMustMatchAndComeFromALongEnoughKey()
    {
        var pem = File.ReadAllText(Path.Combine(Root, "src", "UpdatePublicKey.pem"));
        var good = Sign(Manifest("1.0.1", [1, 2, 3]), DevKey());
        var release = AutomaticRelease.Verify(good, pem);
        Assert.Equal(new Version(1, 0, 1), release.Version);
        // A one-word change in notes_en after signing fails the signature.
        Assert.Throws<CryptographicException>(() => AutomaticRelease.Verify(good.Replace("Fixes", "Fixed"), pem));

        var gen = new RsaKeyPairGenerator();
        // A fresh 2048-bit key with exponent 65537; its own public key is used to verify, so the
        // signature matches and the refusal below is about key length.
        gen.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), new SecureRandom(), 2048, 25));
        var pair = gen.GenerateKeyPair();
        var shortPem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded())
            + "\n-----END PUBLIC KEY-----\n";
        Assert.Throws<CryptographicException>(() => AutomaticRelease.Verify(Sign(Manifest("1.0.1", [1, 2, 3]), (RsaKeyParameters)pair.Private), shortPem));

        var file = Path.GetTempFileName();
        // Same length as the manifest's three bytes but different content.
        File.WriteAllBytes(file, [1, 2, 4]);
        Assert.Throws<CryptographicException>(() => release.VerifyFile(file));
        // A file one byte longer is refused too.
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        Assert.Throws<CryptographicException>(() => release.VerifyFile(file));
        File.Delete(file);
    }

    [Fact]
    public void PrintSchemeRegistersAndUnregistersWithItsPolicyLines()
    {
        var log = Path.GetTempFileName();
        // Writes its progress to the log file given as the argument.
        Assert.Equal(0, Start("--print-register", log));
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\norrorio-print\shell\open\command"))
            Assert.Equal($"\"{Exe}\" \"%1\"", key?.GetValue(""));
        // Four policy entries are written, each logged with a trailing ok; unregistering logs the
        // same four as removed.
        Assert.Equal(4, File.ReadAllLines(log).Count(l => l.EndsWith(" ok")));
        Assert.Equal(0, Start("--print-unregister", log));
        // Unregistering deletes the whole scheme key, not only the command.
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\norrorio-print"));
        Assert.Equal(4, File.ReadAllLines(log).Count(l => l.EndsWith(" removed")));
        File.Delete(log);
    }

    [Fact]
    public void DialogsOpenAndAnswer()
    {
        // Each Answer is queued before the call that shows the dialog, since that call blocks
        // until it closes.
        var about = Answer(DialogResult.OK);
        NorrorioDialog.About(new Uri("https://cabinet.norrorio.example/"), "Анна");
        Assert.Contains(about, t => t.Contains("Анна"));
        Answer(DialogResult.OK);
        // Accepting with the text box left empty returns the default title in the current
        // language.
        Assert.Equal(L.T("без названия", "untitled"), Routine.AskConsent());
        // Typed text with surrounding spaces comes back trimmed.
        Answer(DialogResult.OK, d => d.Controls[0].Controls.OfType<TextBox>().Single().Text = "  счёт из письма ");
        Assert.Equal("счёт из письма", Routine.AskConsent());
        Answer(DialogResult.Cancel);
        Assert.Null(Routine.AskConsent());
        var install = Answer(DialogResult.Yes);
        Installer.Preview();
        Assert.Contains(install, t => t == L.T("Установить", "Install").ToUpperInvariant());
    }

    [Fact]
    public void InstallCopiesAndRegistersAndConfirmedUninstallRemovesIt()
    {
        // Prepends stubs to PATH, so programs started by name resolve there first; the change
        // stays for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Assert.True(Installer.Install(true, false, Exe));
        Assert.True(File.Exists(Installer.Exe));
        Assert.True(Installer.Autostart);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyraLor"))
            Assert.Equal("1.0.0", key?.GetValue("DisplayVersion"));
        // Confirms the uninstall prompt.
        Answer(DialogResult.Yes);
        Assert.Equal(0, Installer.Uninstall(new Uri("https://cabinet.norrorio.example/")));
        Assert.False(Installer.Autostart);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyraLor"));
        // The install folder may disappear only after Uninstall returns, so this waits up to 40 ×
        // 250 ms = 10 s.
        for (var i = 0; i < 40 && Directory.Exists(Installer.Dir); i++) Thread.Sleep(250);
        Assert.False(Directory.Exists(Installer.Dir));
    }

    [Fact]
    public void ProjectLinkMustBeTheOnlyArgumentAndParse()
    {
        // Clears any start left by another test, so Read shows only this one.
        ProjectLaunch.Cancel(Program.StateDir);
        Answer(DialogResult.Cancel);   // the install offer
        Assert.Equal(0, Main("cyralor://start?norrorio_start=c12345"));
        Assert.Equal("c12345", ProjectLaunch.Read(Program.StateDir));
        // A three-character code fails to parse with exit 2. A valid link with another argument
        // fails too, since the link must stand alone.
        Assert.Equal(2, Main("cyralor://start?norrorio_start=c12"));
        Assert.Equal(2, Main("cyralor://start?norrorio_start=c12345", "--tray"));
        ProjectLaunch.Cancel(Program.StateDir);
    }

    /// <summary>
    /// c followed by four digits is the shortest accepted code, and a trailing slash after the host
    /// or the parameter name is tolerated. Another scheme, a trailing newline, an extra parameter
    /// or a missing c give null.
    /// </summary>
    [Theory]
    [InlineData("cyralor://start?norrorio_start=c1234", "c1234")]
    [InlineData("cyralor://start/?norrorio_start/=c123456789", "c123456789")]
    [InlineData("axm-automatic://start?norrorio_start=c12345", null)]
    [InlineData("cyralor://start?norrorio_start=c12345\n", null)]
    [InlineData("cyralor://start?norrorio_start=c12345&x=1", null)]
    [InlineData("cyralor://start?norrorio_start=12345", null)]
    public void ProjectLinkParse(string link, string? code) => Assert.Equal(code, ProjectLaunch.Parse(link));

    [Fact]
    public void ProjectStartIsRememberedCompletedOnlyForItsCodeAndCancelled()
    {
        var dir = Path.Combine(Path.GetTempPath(), "project-" + Guid.NewGuid().ToString("N"));
        // An invalid code is refused and nothing is stored.
        Assert.False(ProjectLaunch.Remember(dir, "c12"));
        Assert.Null(ProjectLaunch.Read(dir));
        Assert.True(ProjectLaunch.Remember(dir, "c1111"));
        Assert.True(ProjectLaunch.Remember(dir, "c2222"));           // a newer link wins
        var saved = 0;
        // Only the stored code completes; a stale one returns false and never runs the callback.
        Assert.False(ProjectLaunch.Complete(dir, "c1111", () => saved++));
        Assert.Equal(0, saved);
        // A match runs the callback once and clears the stored start.
        Assert.True(ProjectLaunch.Complete(dir, "c2222", () => saved++));
        Assert.Equal(1, saved);
        Assert.Null(ProjectLaunch.Read(dir));
        ProjectLaunch.Remember(dir, "c3333");
        ProjectLaunch.Cancel(dir);
        Assert.Null(ProjectLaunch.Read(dir));
        // The entry project counts only if its id is among the listed projects.
        Assert.Equal(1, ProjectLaunch.ApprovedProject(JsonNode.Parse("""{"entry_project_id":1,"projects":[{"id":1}]}""")));
        Assert.Null(ProjectLaunch.ApprovedProject(JsonNode.Parse("""{"entry_project_id":2,"projects":[{"id":1}]}""")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CorruptSettingsStartEmpty()
    {
        Directory.CreateDirectory(Program.StateDir);
        var file = Path.Combine(Program.StateDir, "settings.json");
        // Truncated JSON must not stop loading.
        File.WriteAllText(file, "{\"Zoom\": 2, ");
        var s = Settings.Load();
        // Falls back to the defaults, Zoom 1 and AutoUpdateOn true.
        Assert.Equal(1, s.Zoom);
        Assert.True(s.AutoUpdateOn);
        File.Delete(file);
    }

    [Fact]
    public void LanguageSwitchAndUrl()
    {
        // The old language is kept here and restored at the end.
        var wasEn = L.En;
        L.Init(["--lang", "ru"]);
        Assert.Equal("https://x.example/a", L.Url("https://x.example/a"));
        L.Init(["--lang", "en"]);
        // English appends lang=en. With a query it joins with & and stays before the fragment, and
        // an existing lang parameter is left alone.
        Assert.Equal("https://x.example/a?lang=en", L.Url("https://x.example/a"));
        Assert.Equal("https://x.example/a?b=1&lang=en#top", L.Url("https://x.example/a?b=1#top"));
        Assert.Equal("https://x.example/a?lang=ru", L.Url("https://x.example/a?lang=ru"));
        L.Init(["--lang", wasEn ? "en" : "ru"]);
    }
}
