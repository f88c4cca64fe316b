using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Deployment.Json;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// ECDH-ES+A256KW anonymous sender encryption of a compact JWT plus an
/// optional `vci` install-option header claim.
/// </summary>
public static partial class DeploymentEnvelope
{
    private const int IvLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    private const int MaxHeaderLength = 4096;

    /// <summary>Encrypts a compact policy token for the recipient's public key.</summary>
    public static string Seal(string innerToken, DeploymentPublicKey recipient) =>
        Seal(innerToken, recipient, null);

    /// <summary>
    /// Encrypts a compact policy token for the recipient, optionally carrying a
    /// `vci` install-option claim. The <paramref name="installOptionsToken"/> is
    /// written into the JWE protected header as a JSON string after the
    /// established `alg/enc/cty/kid/epk` members. Without it the header is the
    /// same as that of <see cref="Seal(string,DeploymentPublicKey)"/>.
    /// </summary>
    /// <param name="innerToken">The compact JWS policy token to encrypt.</param>
    /// <param name="recipient">The recipient public key, selected by its <c>kid</c>.</param>
    /// <param name="installOptionsToken">
    /// The raw `vci` install-option value, or null for no install-option claim.
    /// </param>
    public static string Seal(string innerToken, DeploymentPublicKey recipient, string? installOptionsToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(innerToken);
        ArgumentNullException.ThrowIfNull(recipient);

        // A fresh ephemeral key per call makes each envelope's shared secret unique even for the
        // same recipient and token.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var recipientKey = ECDiffieHellman.Create(recipient.Parameters);
        var epk = ephemeral.ExportParameters(false);
        var epkHeader = JoseHeader.Write(
            ("kty", "EC"),
            ("crv", "P-256"),
            ("x", Base64Url.EncodeToString(epk.Q.X!)),
            ("y", Base64Url.EncodeToString(epk.Q.Y!)));

        // Without an install-options claim the header keeps exactly the
        // established `alg, enc, cty, kid, epk` members.
        var headerJson = installOptionsToken is null
            ? JoseHeader.Write(
                ("alg", "ECDH-ES+A256KW"),
                ("enc", "A256GCM"),
                ("cty", "JWT"),
                ("kid", recipient.KeyId),
                ("epk", new JoseHeader.RawJson(epkHeader)))
            : JoseHeader.Write(
                ("alg", "ECDH-ES+A256KW"),
                ("enc", "A256GCM"),
                ("cty", "JWT"),
                ("kid", recipient.KeyId),
                ("epk", new JoseHeader.RawJson(epkHeader)),
                // Emitted as a JSON string value, not a raw fragment.
                ("vci", installOptionsToken));
        // The encoded header string is also the AES-GCM associated data, so changing any header
        // member after sealing makes the tag fail.
        var protectedHeader = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(headerJson));

        var z = ephemeral.DeriveRawSecretAgreement(recipientKey.PublicKey);
        // The ECDH output is not used as a key directly; ConcatKdf turns it into the key-wrapping
        // key, bound to the algorithm name.
        var kek = ConcatKdf.Derive(z, "ECDH-ES+A256KW");
        // A random 32-byte content key is wrapped rather than encrypting with the derived key, as
        // ECDH-ES+A256KW requires.
        var cek = RandomNumberGenerator.GetBytes(KeyLength);
        var plaintext = Encoding.UTF8.GetBytes(innerToken);
        try
        {
            var wrapped = AesKeyWrap.Wrap(kek, cek);
            // A new 12-byte IV per call, so the GCM key and IV pair never repeats.
            var iv = RandomNumberGenerator.GetBytes(IvLength);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagLength];
            using (var gcm = new AesGcm(cek, TagLength))
            {
                gcm.Encrypt(iv, plaintext, ciphertext, tag, Encoding.ASCII.GetBytes(protectedHeader));
            }

            // The five segments follow compact JWE order: header, wrapped key, IV, ciphertext,
            // tag.
            return string.Join(
                '.',
                protectedHeader,
                Base64Url.EncodeToString(wrapped),
                Base64Url.EncodeToString(iv),
                Base64Url.EncodeToString(ciphertext),
                Base64Url.EncodeToString(tag));
        }
        finally
        {
            // Secret material is cleared on every exit path, including when wrapping or encryption
            // throws.
            CryptographicOperations.ZeroMemory(z);
            CryptographicOperations.ZeroMemory(kek);
            CryptographicOperations.ZeroMemory(cek);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Opens a JWE with the private key selected by the header's key ID. A
    /// matching ID cannot fall through to decryption by another key.
    /// </summary>
    public static string? TryOpen(
        string package,
        IReadOnlyList<DeploymentPrivateKey> keys,
        out string? innerToken,
        out string? detail) =>
        TryOpen(package, keys, out innerToken, out _, out detail);

    private static void Zero(byte[]? buffer)
    {
        if (buffer is not null)
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}
