namespace ZalvaRa.Core.Policy;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Validates and sanitizes the URL of the signed policy (PolicyDesign.md 7 "URL of the remote
/// policy"): an absolute <c>https://</c> address, with no user information, query string,
/// fragment or quotes. The same check applies to <c>POLICY_URL</c>
/// and to the <c>policyUrl</c> returned in the policy itself.
///
/// <para>A query string, even an empty one, is rejected on purpose: because it is inside the
/// signature, clients of different versions would disagree on it, and an empty query string is
/// indistinguishable from its absence.</para>
/// </summary>
public static class PolicyUrl
{
    /// <summary>Maximum size accepted, in characters: there is no reason to go beyond this and
    /// it avoids spending memory on garbled input.</summary>
    public const int MaxLength = 2048;

    /// <summary>
    /// Indicates whether the URL is valid for a policy.
    /// </summary>
    public static bool TryParse (string? value, [NotNullWhen(true)] out Uri? url)
    {
        url = null;

        // Every condition must pass; Uri.TryCreate is reached only after the length and quote
        // checks.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxLength
            // Quotes are never accepted in the address.
            || value.Contains('"', StringComparison.Ordinal)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || !string.IsNullOrEmpty(parsed.Fragment)
            || !string.IsNullOrEmpty(parsed.Query)
            || string.IsNullOrEmpty(parsed.Host))
            return false;

        // The URL keeps the parsed form of the trimmed input, so surrounding whitespace is
        // dropped.
        url = parsed;
        return true;
    }

    /// <summary>
    /// Form of URL safe for <b>logs</b>: scheme, host and path, without user information, query
    /// string or fragment. Tokens and data of access in the address must not end up in events.
    /// </summary>
    public static string ForLog (Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Only scheme, host, port and path are taken: user information, query and fragment are dropped.
        return url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped);
    }
}
