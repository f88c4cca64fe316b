/*
 * Checks a base64 SubjectPublicKeyInfo string and wraps it only when it holds a P-256 point on the
 * curve, with nothing left over. The result carries a JWK thumbprint as its key id and a freshly
 * re-encoded base64 form. TryParse is the only caller of the private constructor, and Parameters
 * stays internal for key-agreement code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using ZalvaRa.Core.Crypto.Jose;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// A P-256 public key in its form for key agreement, parsed from a base64 SubjectPublicKeyInfo.
/// </summary>
public sealed class DeploymentPublicKey
{
    private DeploymentPublicKey(ECParameters parameters, string keyId, string base64)
    {
        Parameters = parameters;
        KeyId = keyId;
        Base64 = base64;
    }

    public string KeyId { get; }

    public string Base64 { get; }

    internal ECParameters Parameters { get; }

    public static bool TryParse(string? base64SubjectPublicKeyInfo, [NotNullWhen(true)] out DeploymentPublicKey? key)
    {
        key = null;
        // Null, blank, or over-1024-character input is rejected before any decoding, which bounds
        // the work done.
        if (string.IsNullOrWhiteSpace(base64SubjectPublicKeyInfo) || base64SubjectPublicKeyInfo.Length > 1024)
            return false;

        try
        {
            var bytes = Convert.FromBase64String(base64SubjectPublicKeyInfo.Trim());
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(bytes, out var read);
            var p = ecdh.ExportParameters(false);

            // A read count short of the decoded length means trailing bytes, so 91 bytes read out
            // of 95 fails.
            if (read != bytes.Length
                || p.Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value
                || !P256.IsOnCurve(p.Q.X, p.Q.Y))
                return false;

            // The base64 is re-encoded from the decoded bytes, so the stored form has no
            // surrounding whitespace.
            key = new DeploymentPublicKey(p, JwkThumbprint.Of(p), Convert.ToBase64String(bytes));
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Only format, cryptographic and argument errors become false; any other exception
            // still propagates.
            return false;
        }
    }
}
