namespace ZalvaRa.Core.Policy;

using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// The result of verifying a trust renewal: the new anchor and the key that endorsed it.
/// </summary>
public sealed record TrustRenewalResult (TrustRenewalContent? Content, string? Error, string? Detail)
{
    public static TrustRenewalResult Fail (string error, string detail) => new (null, error, detail);

    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen (true, nameof(Content))]
    public bool Succeeded => Content is not null && Error is null;

    /// <summary>The key of the current anchor that signed the renewal.</summary>
    public string? KeyId { get; init; }
}

/// <summary>
/// Requests for renewal of the trust anchor. The file almost always comes
/// through a side channel and its authenticity is in the signature, not in the path where it
/// was taken: an attacker who replaces the file does not know the current private key.
///
/// <para>A renewal is a JWS token signed with the current anchor's private key; its payload is
/// a JSON object with the new keys and the fingerprint of the <b>old</b> content of the trust.</para>
/// </summary>
public static class TrustRenewal
{
    /// <summary>JWS type of the renewal: this document cannot be taken for the policy, and
    /// vice versa.</summary>
    public const string Type = "zalvara-trust+jwt";

    /// <summary>Purpose inside the payload: <b>it is not a signed policy</b>.</summary>
    public const string Purpose = "zalvara/trust-renewal/v1";

    /// <summary>Maximum size in characters of the token: the payload is small.</summary>
    public const int MaxLength = 16_384;

    /// <summary>
    /// Maximum interval between signature and expiration: a signature without expiration is not
    /// accepted, and no matter how long the validity window is, it is never indefinite.
    /// </summary>
    public static TimeSpan MaxLifetime { get; } = TimeSpan.FromDays (90);

    /// <summary>
    /// Largest serial of the anchor (2^53 - 1): only anti-rollback <b>with an absolute order</b>
    /// Timestamps of expiration are not used for ordering.
    /// </summary>
    public const long MaxSerial = 9_007_199_254_740_991;

    /// <summary>Largest Unix time that <see cref="DateTimeOffset"/> can represent.</summary>
    private const long MaxUnixTime = 253_402_300_799;

    /// <summary>
    /// Signature. The key is the one of the <b>current</b> anchor: only whoever controls it
    /// can replace it.
    /// </summary>
    public static string Sign (
        TrustRenewalContent content, ECDsa key, DateTimeOffset issuedAt, DateTimeOffset expiresAt)
    {
        // Content is validated before signing so the key never signs a malformed anchor.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(key);

        // Validate before signing: the key never signs a malformed anchor.
        if (Validate (content) is { } error)
            throw new ArgumentException (error, nameof(content));

        // Example: issued at t and expiring at t plus 90 days is accepted; one second later is
        // refused.
        if (expiresAt <= issuedAt || expiresAt - issuedAt > MaxLifetime)
            throw new ArgumentOutOfRangeException (
                nameof(expiresAt), "A renewal expires after its signature and at most 90 days later.");

        using var stream = new MemoryStream ();
        using (var writer = new Utf8JsonWriter (stream))
        {
            writer.WriteStartObject ();
            writer.WriteString ("purpose", Purpose);
            // iat and exp are whole Unix seconds; the lifetime check above uses full precision, so
            // truncation can make exp - iat differ slightly from the checked span.
            writer.WriteNumber ("iat", issuedAt.ToUnixTimeSeconds ());
            writer.WriteNumber ("exp", expiresAt.ToUnixTimeSeconds ());
            // A fresh jti on each call, so two signatures of the same content are distinct tokens.
            writer.WriteString ("jti", Guid.NewGuid ().ToString ("N"));
            writer.WriteNumber ("serial", content.Serial);
            writer.WriteString ("replaces", content.Replaces);
            writer.WriteStartArray ("keys");
            foreach (var newKey in content.Keys) writer.WriteStringValue (newKey);
            writer.WriteEndArray ();
            writer.WriteBoolean ("requireSignature", content.RequireSignature);
            // policyUrl is omitted rather than written as null when absent.
            if (content.PolicyUrl is not null) writer.WriteString ("policyUrl", content.PolicyUrl);
            writer.WriteEndObject ();
        }

        return CompactJws.Sign (Type, stream.ToArray (), key);
    }

    /// <summary>
    /// Indicates whether the content is a renewal, <b>by the <c>typ</c> declared in the
    /// header</b> — without verifying the signature. This lets the client send the content to
    /// the right validation path without being able to misunderstand one format for
    /// another by ambiguity.
    /// </summary>
    public static bool IsRenewalToken (ReadOnlySpan<byte> content)
    {
        // The size check runs before any decoding, so oversized input is rejected cheaply.
        if (!PolicyJwt.LooksLikeToken (content) || content.Length > MaxLength)
            return false;

        // ASCII decoding is used for the header scan, since a token-shaped input is expected to be
        // ASCII.
        var text = Encoding.ASCII.GetString (content).Trim ();
        var dot = text.IndexOf ('.', StringComparison.Ordinal);

        try
        {
            // This relies on LooksLikeToken guaranteeing a dot; with dot equal to -1, AsSpan would
            // throw ArgumentOutOfRangeException, an ArgumentException that is caught below.
            using var header = JsonDocument.Parse (Base64Url.DecodeFromChars (text.AsSpan (0, dot)));

            return header.RootElement.ValueKind == JsonValueKind.Object
                   && header.RootElement.TryGetProperty ("typ", out var typ)
                   && typ.ValueKind == JsonValueKind.String && typ.GetString () == Type;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies a renewal against the keys of the current anchor: signature, type, purpose, the
    /// dates and the new anchor's content.
    /// </summary>
    public static TrustRenewalResult Verify (
        string? token, IReadOnlyList<PolicyTrustKey> currentKeys, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull (currentKeys);

        // The type keeps a policy, or any other token of the same key, from passing as a renewal.
        var verified = CompactJws.Verify (token, Type, currentKeys, false, MaxLength);
        if (!verified.Succeeded)
            return TrustRenewalResult.Fail (verified.Error ?? "trust_renewal_invalid", verified.Detail ?? "Invalid token.")
                with { KeyId = verified.KeyId };

        try
        {
            using var document = JsonDocument.Parse (verified.Payload, new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = document.RootElement;

            // Every claim of the signer is known, and all but policyUrl are required.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject ().Any (claim => !_claims.Contains (claim.Name))
                || !Is (root, "purpose", JsonValueKind.String) || root.GetProperty ("purpose").GetString () != Purpose
                || !Is (root, "iat", JsonValueKind.Number) || !Is (root, "exp", JsonValueKind.Number)
                || !Is (root, "jti", JsonValueKind.String) || !Is (root, "serial", JsonValueKind.Number)
                || !Is (root, "replaces", JsonValueKind.String) || !Is (root, "keys", JsonValueKind.Array)
                || !Is (root, "requireSignature", JsonValueKind.True, JsonValueKind.False)
                || root.TryGetProperty ("policyUrl", out _) && !Is (root, "policyUrl", JsonValueKind.String)
                || root.GetProperty ("keys").EnumerateArray ().Any (key => key.ValueKind != JsonValueKind.String))
                return TrustRenewalResult.Fail ("trust_renewal_invalid",
                    $"The renewal must hold purpose {Purpose}, iat, exp, jti, serial, replaces, keys and requireSignature, and no other claim.");

            // GetInt64 throws FormatException for a fraction or an overflow, caught below.
            var iat = root.GetProperty ("iat").GetInt64 ();
            var exp = root.GetProperty ("exp").GetInt64 ();
            if (iat is < 0 or > MaxUnixTime || exp is < 0 or > MaxUnixTime)
                return TrustRenewalResult.Fail ("trust_renewal_invalid", "A date claim is out of range.");

            var issuedAt = DateTimeOffset.FromUnixTimeSeconds (iat);
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds (exp);
            if (expiresAt <= issuedAt || expiresAt - issuedAt > MaxLifetime)
                return TrustRenewalResult.Fail ("trust_renewal_invalid", "A renewal expires after its signature and at most 90 days later.");

            if (issuedAt > now + PolicyJwt.ClockSkew)
                return TrustRenewalResult.Fail ("trust_renewal_invalid", "The renewal is not valid yet (iat in the future).");

            if (now >= expiresAt + PolicyJwt.ClockSkew)
                return TrustRenewalResult.Fail ("trust_renewal_expired", "The renewal has expired.");

            var content = new TrustRenewalContent (
                root.GetProperty ("serial").GetInt64 (),
                root.GetProperty ("keys").EnumerateArray ().Select (key => key.GetString ()!).ToList (),
                root.GetProperty ("replaces").GetString ()!,
                root.TryGetProperty ("policyUrl", out var policyUrl) ? policyUrl.GetString () : null,
                root.GetProperty ("requireSignature").GetBoolean ());

            // The new anchor is held to the same rules as when it was signed.
            if (Validate (content) is { } error)
                return TrustRenewalResult.Fail ("trust_renewal_invalid", error);

            return new TrustRenewalResult (content, null, null) { KeyId = verified.KeyId };
        }
        catch (Exception exception) when (CompactJws.IsDecodingFailure (exception))
        {
            return TrustRenewalResult.Fail ("trust_renewal_invalid", "The claims of the renewal are not valid JSON.");
        }
    }

    private static string? Validate (TrustRenewalContent content)
    {
        // 2^53 - 1 is the largest integer a JSON double keeps exactly.
        if (content.Serial is < 1 or > MaxSerial)
            return "The serial must be between 1 and 2^53 - 1.";

        if (content.Keys.Count == 0 || content.Keys.Any (value =>
                !PolicyTrustKey.TryParse (value, out _)))
            return "The new anchor needs at least one P-256 public key (base64 SubjectPublicKeyInfo).";

        // "corrupt" is the only accepted non-fingerprint value for replaces.
        if (content.Replaces != TrustAnchorFingerprint.Corrupt && !TrustAnchorFingerprint.IsFingerprint (content.Replaces))
            return "replaces must be the fingerprint of the anchor it replaces (43 base64url characters) or corrupt.";

        if (content.PolicyUrl is not null && !PolicyUrl.TryParse (content.PolicyUrl, out _))
            return "policyUrl must be an absolute https:// address without user information, query string nor fragment.";

        return null;
    }

    private static bool Is (JsonElement root, string name, params JsonValueKind[] kinds)
        => root.TryGetProperty (name, out var value) && kinds.Contains (value.ValueKind);

    private static readonly string[] _claims =
    [
        "purpose", "iat", "exp", "jti", "serial", "replaces", "keys", "requireSignature", "policyUrl"
    ];
}
