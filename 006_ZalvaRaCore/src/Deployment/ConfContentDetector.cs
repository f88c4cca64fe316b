using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// Classifies pasted import text by structure only: an install-key package,
/// a package JWE envelope, a signed token shape, an unsupported token, or
/// ordinary text. Validation and enrolment stay in the deployment pipeline.
/// </summary>
public static class ConfContentDetector
{
    // Matching the deployment parser's header ceiling: an enormous compact
    // segment is not a plausible classifier result to decode and parse.
    private const int MaxHeaderLength = 4096;

    /// <summary>
    /// Classifies the text. <c>null</c> is treated as ordinary text.
    /// </summary>
    public static string Detect(string? content)
    {
        if (content is null)
        {
            return "text";
        }

        // A leading byte-order mark left by some editors would otherwise make a valid token fail
        // the shape check.
        var text = content.TrimStart('\uFEFF').Trim();
        // Compact tokens never contain spaces or line breaks, so any text holding them is ordinary
        // text.
        if (text.Length == 0 || text.Contains('\n', StringComparison.Ordinal) || text.Contains(' ', StringComparison.Ordinal))
        {
            return "text";
        }

        // An empty segment passes this check, so "a..b" reaches the segment-count rules below.
        var parts = text.Split('.');
        var base64Url = parts.All(s => s.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        if (!base64Url)
        {
            return "text";
        }

        // Three non-empty segments match the JWS shape; the signature is not checked here.
        if (parts.Length == 3 && parts.All(s => s.Length > 0))
        {
            return "signed_token";
        }

        if (parts.Length != 5)
        {
            // A dotted base64url string with another segment count looks like a token but is not
            // one handled here; a single segment is plain text.
            return parts.Length > 1 ? "unsupported_token" : "text";
        }

        // An install-key package is itself a five-segment token, so it is
        // recognised before the package header is examined.
        if (ZalvaRa.Core.InstallKeys.InstallKeyEnvelope.IsEnvelope(text))
        {
            return "install_key_package";
        }

        // Only the first segment is decoded; the other four are never read.
        return HasPackageHeader(parts[0]) ? "package" : "unsupported_token";
    }

    // Parses only the protected header (exact alg/enc/cty), never a payload.
    private static bool HasPackageHeader(string encodedHeader)
    {
        // An empty header cannot be JSON, and the cap keeps decoding bounded.
        if (encodedHeader.Length == 0 || encodedHeader.Length > MaxHeaderLength)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(encodedHeader.AsSpan()));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && Is(root, "alg", "ECDH-ES+A256KW")
                && Is(root, "enc", "A256GCM")
                && Is(root, "cty", "JWT");
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // Malformed base64url, bytes that are not JSON, or a segment too
            // large to decode: not a package header, not an error.
            return false;
        }
    }

    private static bool Is(JsonElement root, string name, string expected) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
}
