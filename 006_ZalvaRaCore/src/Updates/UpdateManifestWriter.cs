using System.Text.Encodings.Web;
using System.Text.Json;
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// Produces the signed document described in the protocol, preserving the canonical form the
/// verifier rebuilds: the two signatures are appended at the end, after everything else, in that
/// order, and nothing else is added.
/// </summary>
public static class UpdateManifestWriter
{
    /// <summary>One format for every manifest, as the protocol fixes it.</summary>
    private const string DateFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";

    /// <summary>
    /// Signs the content with both algorithms and writes the finished document, after checking that
    /// the result verifies against the signer's public key pair.
    /// </summary>
    public static byte[] Sign(UpdateManifestContent content, UpdateManifestSigner signer)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);
        Validate(content);

        // The unsigned form is written and parsed back so the signed bytes are exactly the
        // canonical message the verifier rebuilds from a received manifest, not a separately
        // assembled string.
        using var unsigned = JsonDocument.Parse(Write(content, signer.KeyId, signatures: null));
        if (!UpdateManifestVerifier.TryBuildSignedMessage(unsigned.RootElement, out var message))
            throw new ArgumentException("The manifest has no canonical form.", nameof(content));

        var ed25519 = Convert.ToBase64String(signer.SignEd25519(message));
        var mlDsa = Convert.ToBase64String(signer.SignMlDsa(message));
        // The document is rewritten rather than patched: the same writer, fields and order, with
        // only the two signatures appended, keeps the signed prefix identical to the message.
        var signed = Write(content, signer.KeyId, (ed25519, mlDsa));

        // Both signatures are checked with the public pair before returning, so a signer whose
        // private keys do not match its published keys fails here instead of at every client.
        EnsureBothVerify(signed, message, signer);
        return signed;
    }

    /// <summary>Refuses to return a manifest the verifier would then have to reject.</summary>
    private static void EnsureBothVerify(byte[] manifest, byte[] message, UpdateManifestSigner signer)
    {
        using var signed = JsonDocument.Parse(manifest);
        var root = signed.RootElement;

        // The rebuilt message must equal the signed one byte for byte; a writer change that
        // reorders or reformats a field fails here even if each signature is valid over the old
        // message.
        var ok = UpdateManifestVerifier.TryBuildSignedMessage(root, out var rebuilt)
            && rebuilt.SequenceEqual(message)
            && UpdateSigningKey.TryParse(signer.PublicKeyPair, out var key)
            && Ed25519Verifier.Verify(key!.Ed25519PublicKey, message, Convert.FromBase64String(root.GetProperty("signature").GetString()!))
            && MlDsa87Verifier.Verify(key.MlDsaSubjectPublicKeyInfo, message, Convert.FromBase64String(root.GetProperty("signatureMlDsa").GetString()!));

        if (!ok)
            throw new InvalidOperationException("The manifest written does not verify: nothing is published.");
    }

    /// <summary>Refuses at the source what the publisher may not write.</summary>
    private static void Validate(UpdateManifestContent content)
    {
        // MinimumVersion is optional; when absent no field is written, so null passes while a
        // present value must parse.
        if (!SemanticVersion.TryParse(content.Version, out _)
            || (content.MinimumVersion is not null && !SemanticVersion.TryParse(content.MinimumVersion, out _)))
            throw new ArgumentException("The version is not a semantic version.", nameof(content));

        if (!UpdatePlatforms.IsKnown(content.Platform)
            || !UpdateArchitectures.IsKnown(content.Architecture)
            || !UpdateChannels.IsKnown(content.Channel))
            throw new ArgumentException("Unknown platform, architecture or channel.", nameof(content));

        if (!UpdateUrls.IsAcceptable(content.Url)
            || (content.ReleaseNotesUrl is not null && !UpdateUrls.IsAcceptable(content.ReleaseNotesUrl)))
            throw new ArgumentException("Addresses must be HTTPS, without user information, query nor fragment.", nameof(content));

        // Only lower-case digits are accepted, so the same digest always yields the same text and
        // the same signed bytes; 64 characters is 32 bytes of SHA-256.
        if (content.Sha256.Length != 64 || !content.Sha256.All(character => char.IsAsciiDigit(character)
                || (character is >= 'a' and <= 'f')))
            throw new ArgumentException("The digest must be 64 lower-case hexadecimal digits.", nameof(content));

        // The upper bound is 536,870,912 bytes, 512 MiB; zero and negative sizes are refused.
        if (content.SizeBytes is < 1 or > UpdateManifestVerifier.MaxPackageBytes)
            throw new ArgumentException("The package size is out of range.", nameof(content));

        var lifetime = content.ExpiresAt - content.IssuedAt;
        // A lifetime of zero or less means the manifest expires at or before issue, and any
        // lifetime the verifier's maximum would refuse is stopped here.
        if (lifetime <= TimeSpan.Zero || lifetime > UpdateManifestVerifier.MaxLifetime)
            throw new ArgumentException("A manifest is valid for seven days at most.", nameof(content));
    }

    private static byte[] Write(UpdateManifestContent content, string keyId, (string Ed25519, string MlDsa)? signatures)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            // Relaxed so the '+' of Base64 is written as is.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("version", content.Version);
            writer.WriteString("platform", content.Platform);
            writer.WriteString("arch", content.Architecture);
            writer.WriteString("channel", content.Channel);
            // AbsoluteUri gives the normalised form of the address, so the signed text does not
            // depend on how the Uri was created.
            writer.WriteString("url", content.Url.AbsoluteUri);
            writer.WriteString("sha256", content.Sha256);
            writer.WriteNumber("sizeBytes", content.SizeBytes);
            if (content.MinimumVersion is not null)
                writer.WriteString("minimumVersion", content.MinimumVersion);
            writer.WriteBoolean("mandatory", content.Mandatory);
            // Times are written in UTC to the second with a literal Z, whatever the offset passed
            // in; sub-second precision is dropped.
            writer.WriteString("issuedAt", Format(content.IssuedAt));
            writer.WriteString("expiresAt", Format(content.ExpiresAt));
            if (content.ReleaseNotesUrl is not null)
                writer.WriteString("releaseNotesUrl", content.ReleaseNotesUrl.AbsoluteUri);
            writer.WriteString("keyId", keyId);
            // When signatures is null nothing is appended, which is the unsigned form used to
            // build the message.
            if (signatures is var (ed25519, mlDsa) && ed25519 is not null && mlDsa is not null)
            {
                // Last on purpose: everything above is covered by both, this does not cover itself.
                writer.WriteString("signature", ed25519);
                writer.WriteString("signatureMlDsa", mlDsa);
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static string Format(DateTimeOffset value)
        => value.UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
}
