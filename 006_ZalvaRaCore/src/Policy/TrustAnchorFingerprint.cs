namespace ZalvaRa.Core.Policy;

using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Identifier of the anchor in force (migration and emergency from existing
/// deployments): a migration is <b>a declared change of identity of the trust</b>, so the user
/// approves <b>by value</b>, in whatever channel. With a pinned URL it prevails the signature
/// that was obtained through that same URL; the file comes from a side channel and this
/// fingerprint is the contract of that channel.
///
/// <para>The decision that is influenced by it, and so <b>freezes</b> the fingerprint and the URL,
/// is containment.VerifyReplacement; what is here is only the way to read a file
/// in order to compute its fingerprint. The fingerprint is exactly what the containment pins: if
/// they disagreed, every migration would be refused.</para>
///
/// <para><b>What enters the fingerprint.</b> The public keys in base64;
/// the URL of the policy in its exact string; <c>requireSignature</c> as read, and the serial
/// already verified by the install as the only one of the policy whose versions are totally
/// ordered. In an emergency bundle the values are kept as received: the fingerprint
/// protects against replacement of the contents.</para>
/// </summary>
public static class TrustAnchorFingerprint
{
    /// <summary>Marker for the anchor found damaged: the fingerprint of a broken
    /// file is not computed from the partial content.</summary>
    public const string Corrupt = "corrupt";

    /// <summary>
    /// Fingerprint of a set of keys and metadata already taken from the trust.
    ///
    /// <para>Computed over a <b>canonical JSON</b> — ordered properties, ordinal order of the
    /// keys, nulls by their name — because the fingerprint must be stable between versions and
    /// cultures; the serial, a number, uses the invariant culture. SHA-256 of
    /// UTF-8, in <b>base64url</b> (43 characters).</para>
    /// </summary>
    public static string Of (
        IEnumerable<string> keys,
        bool                requireSignature,
        string?             policyUrl,
        long?               serial
    )
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Keys are canonicalised by decoding and re-encoding the base64, then deduplicated and
        // sorted ordinally, so the order and repetitions in the file don't change the fingerprint.
        // A key that is not base64 throws FormatException here.
        var canonical = keys
            // Canonical form of the key: the same key, even if read back from the JSON with
            // formatting or whitespace differences, in the same representation.
            .Select (key => Convert.ToBase64String (Convert.FromBase64String (key.Trim ())))
            .Distinct (StringComparer.Ordinal)
            .Order (StringComparer.Ordinal)
            .ToList ();

        // Built by hand in a fixed property order (keys, policyUrl, requireSignature, serial) so
        // that serializer options can't change the bytes; the order must match the one containment
        // pins.
        var json = new StringBuilder ();
        json.Append ("{\"keys\":[");
        json.AppendJoin (',', canonical.Select (k => "\"" + k + "\""));
        json.Append ("],\"policyUrl\":");
        // Only backslash and quote are escaped; the same input must always produce the same
        // string.
        json.Append (policyUrl is null ? "null" : "\"" + policyUrl.Replace ("\\", "\\\\", StringComparison.Ordinal).Replace ("\"", "\\\"", StringComparison.Ordinal) + "\"");
        json.Append (",\"requireSignature\":").Append (requireSignature ? "true" : "false");
        // A missing serial is written as 0, so null and 0 give the same fingerprint.
        json.Append (",\"serial\":").Append ((serial ?? 0).ToString (CultureInfo.InvariantCulture));
        json.Append ('}');

        // 32 bytes of SHA-256 in unpadded base64url are 43 characters, the shape IsFingerprint
        // checks.
        return Base64Url.EncodeToString (SHA256.HashData (Encoding.UTF8.GetBytes (json.ToString ())));
    }

    /// <summary>
    /// Computes the fingerprint of a file <c>policy\trust.json</c>.
    /// It receives the data <b>already read</b> by its caller, because this project does not
    /// touch the disk (layering). Keys, requireSignature, policyUrl and serial are read;
    /// the rest of the file is ignored — the fingerprint is of the anchor, not of the file as a whole.
    /// </summary>
    /// <exception cref="FormatException">The content is not a valid <c>policy\trust.json</c>.</exception>
    public static string OfTrustFile (ReadOnlySpan<byte> trustJson)
    {
        try
        {
            // ToArray copies the span so the document does not depend on caller memory.
            using var document = JsonDocument.Parse (trustJson.ToArray ());
            var root = document.RootElement;

            // A missing or non-array keys element counts as no keys; an element that is not a
            // string throws InvalidOperationException from GetString, or FormatException when it
            // is a null.
            var keys = root.TryGetProperty ("keys", out var keysElement)
                       && keysElement.ValueKind == JsonValueKind.Array
                ? keysElement.EnumerateArray ().Select (key => key.GetString () ?? throw new FormatException ("A key is not a string.")).ToList ()
                : new List<string> ();

            // GetBoolean throws InvalidOperationException for a non-boolean value; that is turned
            // into FormatException below.
            var requireSignature = root.TryGetProperty ("requireSignature", out var requireElement)
                                   && requireElement.GetBoolean ();

            string? policyUrl = null;

            if (root.TryGetProperty ("policyUrl", out var urlElement)
                && urlElement.ValueKind == JsonValueKind.String)
                policyUrl = urlElement.GetString ();

            long? serial = null;

            // GetInt64 throws FormatException for a number that is fractional or out of range, and
            // it propagates unchanged.
            if (root.TryGetProperty ("serial", out var serialElement)
                && serialElement.ValueKind == JsonValueKind.Number)
                serial = serialElement.GetInt64 ();

            return Of (keys, requireSignature, policyUrl, serial);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // FormatException raised inside the try is not caught here and propagates as it is.
            throw new FormatException ("The file is not a trust anchor (policy\\trust.json).", exception);
        }
    }

    /// <summary>
    /// Shape of a fingerprint: 43 base64url characters. Used by the idempotence verification
    /// to tell an anchor already fingerprinted from one to be computed.
    /// </summary>
    public static bool IsFingerprint (string? value)
        => value is { Length: 43 } && value.All (character
            => char.IsAsciiLetterOrDigit (character) || character is '-' or '_');
}
