using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace CyraLor;

/// <summary>Members newer frameworks have and net48 (under Mono too) lacks; an extension here wins
/// over Polyfill's.</summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>The program's exe, not the runtime that hosts it (mono-sgen under Mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(TextBox box)
    {
        /// <summary>Серая подсказка в пустом поле: подпись внутри поля, пропадает с первым символом.</summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var cue = new Label { Text = value, ForeColor = Theme.Dim, AutoSize = true, BackColor = Color.Transparent,
                    Location = new Point(1, 1), Cursor = Cursors.IBeam };
                cue.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => cue.Visible = box.TextLength == 0;
                box.Controls.Add(cue);
            }
        }
    }

    extension(RSA rsa)
    {
        /// <summary>A "PUBLIC KEY" (SubjectPublicKeyInfo) PEM block.</summary>
        public void ImportFromPem(string pem)
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(pem
                .Split('\n').Select(l => l.Trim()).SkipWhile(l => l != "-----BEGIN PUBLIC KEY-----").Skip(1)
                .TakeWhile(l => !l.StartsWith("-----END")))));
            rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
        }
    }

    /// <summary>RSA.Create() answers with PssRsa: Mono's RSACryptoServiceProvider refuses PSS.</summary>
    [ModuleInitializer]
    internal static void RegisterPss() => CryptoConfig.AddAlgorithm(typeof(PssRsa), "System.Security.Cryptography.RSA");
}

/// <summary>A public RSA key that verifies RSA-PSS with SHA-256 (salt 32) through BouncyCastle.
/// It holds no private key, so it signs nothing.</summary>
public sealed class PssRsa : RSA
{
    private RSAParameters key;

    public override int KeySize => key.Modulus is null ? 0 : key.Modulus.Length * 8;
    public override RSAParameters ExportParameters(bool includePrivateParameters) =>
        includePrivateParameters ? throw new CryptographicException("No private key") : key;
    public override void ImportParameters(RSAParameters parameters) => key = parameters;

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("SHA-256 only");
        using var sha = SHA256.Create();
        return sha.ComputeHash(data, offset, count);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pss || key.Modulus is null) return false;
        var signer = PssSigner.CreateRawSigner(new RsaEngine(), new Sha256Digest());
        signer.Init(false, new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.Exponent)));
        signer.BlockUpdate(hash, 0, hash.Length);
        return signer.VerifySignature(signature);
    }
}
