using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Updates;

/// <summary>Parsing and checking of absolute HTTPS addresses, without any HTTP client of their own.</summary>
public static class UpdateUrls
{
    /// <summary>The longest address accepted.</summary>
    public const int MaxLength = 2048;

    /// <summary>Parses an absolute address, refusing oversized ones, control characters, spaces and anything not acceptable.</summary>
    public static bool TryParseHttps(string? text, [NotNullWhen(true)] out Uri? url)
    {
        url = null;
        // Spaces and control characters are refused before parsing, because Uri.TryCreate could
        // otherwise escape or strip them and accept a different address from the one given.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength || text.Any(char.IsControl) || text.Contains(' ', StringComparison.Ordinal))
            return false;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) || !IsAcceptable(parsed))
            return false;

        url = parsed;
        return true;
    }

    /// <summary>
    /// Whether an address may be fetched: absolute HTTPS with a host, and no user information,
    /// query nor fragment.
    /// </summary>
    public static bool IsAcceptable(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // The scheme is compared ordinally against the lower-case "https" that Uri.Scheme reports.
        return url.IsAbsoluteUri
            && string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && string.IsNullOrEmpty(url.UserInfo)
            && string.IsNullOrEmpty(url.Query)
            && string.IsNullOrEmpty(url.Fragment)
            && !string.IsNullOrEmpty(url.IdnHost);
    }

    /// <summary>The fixed allow-list membership test; artifact addresses from any other host are refused.</summary>
    public static bool IsHostAllowed(Uri url, IEnumerable<string> allowedHosts)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(allowedHosts);
        // Hosts match case-insensitively and exactly, so a subdomain of an allowed host is not
        // allowed.
        return allowedHosts.Any(host => string.Equals(host, url.IdnHost, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The manifest file name for a channel, stated once so the client and the publisher cannot
    /// disagree: the stable line is the bare pair, the others are suffixed.
    /// </summary>
    public static string ManifestFileName(string platform, string architecture, string channel)
    {
        if (!UpdatePlatforms.IsKnown(platform) || !UpdateArchitectures.IsKnown(architecture) || !UpdateChannels.IsKnown(channel))
            throw new ArgumentException("Unknown platform, architecture or channel.");

        return channel == "stable"
            ? $"{platform}-{architecture}.json"
            : $"{platform}-{architecture}-{channel}.json";
    }

    /// <summary>The absolute address of a manifest under the fixed endpoint, with the conventional trailing slash.</summary>
    public static Uri ManifestUrl(Uri baseUrl, string platform, string architecture, string channel)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        if (!IsAcceptable(baseUrl))
            throw new ArgumentException("The update base address must be HTTPS, without user information, query nor fragment.", nameof(baseUrl));

        // Without a trailing slash, relative resolution would replace the last path segment of the
        // base address instead of appending the file name.
        var endpoint = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + "/");
        return new Uri(endpoint, ManifestFileName(platform, architecture, channel));
    }
}
