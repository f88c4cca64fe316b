/*
 * Opens a compact JWE deployment package. It splits and checks the five segments and parses the
 * protected header, accepting only ECDH-ES+A256KW over P-256 with A256GCM. It picks the private
 * key whose id equals the header's kid and agrees a secret with the header's ephemeral point. From
 * that it derives the key-encrypting key through ConcatKdf, unwraps the content key with AES key
 * wrap and decrypts with AES-GCM. Problems come back as DeploymentErrors codes plus a detail text,
 * not as exceptions. Every secret buffer is passed to Zero in the finally block, on every path out
 * of the try.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Deployment.Json;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// The opening half of the envelope: the inverse of
/// <see cref="Seal(string, DeploymentPublicKey, string?)"/>.
/// </summary>
public static partial class DeploymentEnvelope
{
    /// <summary>
    /// Opens a JWE with the private key selected by the header's key ID, and also hands out the
    /// unsigned <c>vci</c> header member, if any. Returns null on success, otherwise one of the
    /// <see cref="DeploymentErrors"/> codes with <paramref name="detail"/>.
    /// </summary>
    public static string? TryOpen(
        string package,
        IReadOnlyList<DeploymentPrivateKey> keys,
        out string? innerToken,
        out string? installOptionsToken,
        out string? detail)
    {
        ArgumentNullException.ThrowIfNull(keys);
        innerToken = null;
        installOptionsToken = null;
        detail = null;

        // A null package is handled as empty, and empty splits into one segment, so it fails the
        // count check. "a.b.c.d.e" gives five segments, while "a..c.d.e" is rejected for its empty
        // second segment.
        var segments = (package ?? string.Empty).TrimStart('\uFEFF').Trim().Split('.');
        // The header length is capped before anything is decoded, so an oversized header is never
        // base64-decoded or parsed.
        if (segments.Length != 5 || segments.Any(segment => segment.Length == 0)
            || segments[0].Length > MaxHeaderLength || !segments.All(CompactJws.IsBase64Url))
        {
            detail = "The package is not a compact JWE (five non-empty base64url segments).";
            return DeploymentErrors.Invalid;
        }

        JweHeader header;
        try
        {
            // Only exceptions that IsDecodingFailure accepts become Invalid; any other exception
            // propagates to the caller.
            header = JsonSerializer.Deserialize(
                Base64Url.DecodeFromChars(segments[0].AsSpan()), DeploymentJsonContext.Default.JweHeader)
                ?? throw new JsonException("The header is null.");
        }
        catch (Exception exception) when (CompactJws.IsDecodingFailure(exception))
        {
            detail = "The protected header is not valid.";
            return DeploymentErrors.Invalid;
        }

        // The algorithm set is fixed, and any other combination is refused before a private key is
        // touched.
        if (header.Alg != "ECDH-ES+A256KW" || header.Enc != "A256GCM" || header.Cty != "JWT"
            || header.Epk.Kty != "EC" || header.Epk.Crv != "P-256")
        {
            detail = "The package must be ECDH-ES+A256KW on P-256 with A256GCM, carrying a JWT.";
            return DeploymentErrors.Invalid;
        }

        // Only the key of that id is tried: a matching id cannot fall through to another key.
        var key = keys.FirstOrDefault(candidate => string.Equals(candidate.KeyId, header.Kid, StringComparison.Ordinal));
        // An unknown kid gets its own KeyUnknown code rather than Invalid, so callers can tell a
        // package sealed for another device from a damaged one.
        if (key is null)
        {
            detail = $"The package is sealed for the key {header.Kid}, which this device does not hold.";
            return DeploymentErrors.KeyUnknown;
        }

        // These are declared outside the try so that the finally block can reach whichever of them
        // were assigned.
        byte[]? z = null;
        byte[]? kek = null;
        byte[]? cek = null;
        byte[]? plaintext = null;
        try
        {
            var x = Base64Url.DecodeFromChars(header.Epk.X.AsSpan());
            var y = Base64Url.DecodeFromChars(header.Epk.Y.AsSpan());
            var wrapped = Base64Url.DecodeFromChars(segments[1].AsSpan());
            var iv = Base64Url.DecodeFromChars(segments[2].AsSpan());
            var ciphertext = Base64Url.DecodeFromChars(segments[3].AsSpan());
            var tag = Base64Url.DecodeFromChars(segments[4].AsSpan());
            // RFC 3394 wrapping adds one 64-bit integrity block, so a wrapped key of KeyLength
            // bytes must be KeyLength + 8 long, for example 40 bytes for a 32-byte key.
            if (x.Length != P256.CoordinateLength || y.Length != P256.CoordinateLength || !P256.IsOnCurve(x, y)
                || wrapped.Length != KeyLength + 8 || iv.Length != IvLength || tag.Length != TagLength)
            {
                detail = "The package has an invalid ephemeral key, wrapped key, IV or tag.";
                return DeploymentErrors.Invalid;
            }

            z = key.Agree(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y },
            });
            kek = ConcatKdf.Derive(z, "ECDH-ES+A256KW");

            // RFC 3394 unwrap; a wrong key-encrypting key fails its integrity check.
            var unwrap = new AesWrapEngine();
            // The false flag puts the engine in unwrap mode.
            unwrap.Init(false, new KeyParameter(kek));
            cek = unwrap.Unwrap(wrapped, 0, wrapped.Length);

            plaintext = new byte[ciphertext.Length];
            using (var gcm = new AesGcm(cek, TagLength))
            {
                // The additional data is the ASCII text of the encoded header segment. Any change
                // to the header, including its kid or vci, makes the tag check throw a
                // CryptographicException.
                gcm.Decrypt(iv, ciphertext, tag, plaintext, Encoding.ASCII.GetBytes(segments[0]));
            }

            // Strict decoding throws on invalid UTF-8, and that exception derives from
            // ArgumentException, so it is reported as Invalid.
            innerToken = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(plaintext);
            // vci is not inside the plaintext, but it sits in the protected header whose text was
            // authenticated at decryption.
            installOptionsToken = header.Vci;
            return null;
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidCipherTextException)
        {
            // A wrong key or a failed tag shows up here from either the unwrap or the GCM step.
            detail = "The package does not open with the deployment key of this device (altered file).";
            return DeploymentErrors.DecryptionFailed;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // Malformed base64url in the key coordinates or the segments surfaces as a
            // FormatException.
            detail = "The package cannot be decoded: it was altered or is not of this format.";
            return DeploymentErrors.Invalid;
        }
        finally
        {
            Zero(z);
            Zero(kek);
            Zero(cek);
            Zero(plaintext);
        }
    }
}
