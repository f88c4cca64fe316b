using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Wire forms of the IP addresses, host names, and endpoints a WireGuard configuration carries. Every
/// form is stated here, by regular expression where it can be, and checked without resolution or
/// lookup, so every caller agrees about the same string.
/// </summary>
public static partial class NetworkSyntax
{
    /// <summary>
    /// The highest TCP or UDP port.
    /// </summary>
    public const int MaxPort = 65535;

    // The RFC 1035 name length: dotted labels of at most 63 characters each, in no more than 253
    // characters.
    private const int MaxHostNameLength = 253;

    /// <summary>
    /// Whether <paramref name="value"/> is an IP address with a prefix length — the form an interface
    /// address and a WireGuard peer's allowed IPs take. A missing prefix is a host route: the full
    /// length of the family.
    /// </summary>
    public static bool TryParseAddressWithPrefix(
        string? value,
        out IPAddress? address,
        out int prefixLength)
    {
        address = null;
        prefixLength = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Surrounding whitespace is ignored, but whitespace next to the slash is not, since each
        // part must parse exactly.
        var text = value.Trim();
        var separator = text.IndexOf('/', StringComparison.Ordinal);
        if (!TryParseIpAddress(separator < 0 ? text : text[..separator], out var parsed))
        {
            return false;
        }

        var maximum = parsed.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var length = maximum;
        if (separator >= 0)
        {
            var digits = text[(separator + 1)..];
            // Digits only, at most three, with no sign or spaces: "/024" parses as 24, "/+24" and
            // "/" are refused, and /33 fails for IPv4.
            if (digits.Length is > 3 or 0
                || !digits.All(char.IsAsciiDigit)
                || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out length)
                || length > maximum)
            {
                return false;
            }
        }

        address = parsed;
        prefixLength = length;
        return true;
    }

    public static bool IsAddressWithPrefix(string? value) =>
        TryParseAddressWithPrefix(value, out _, out _);

    /// <summary>
    /// Whether <paramref name="value"/> is an IP address and nothing else: a dotted decimal with four
    /// octets, or an IPv6 address. The forms <see cref="IPAddress.TryParse(string?,out IPAddress?)"/>
    /// accepts and this rejects are names a system resolver answers — a hexadecimal or decimal integer,
    /// an octal or shortened dotted form — so an accepted value names the same address everywhere.
    /// </summary>
    public static bool IsIpAddress(string? value) => TryParseIpAddress(value, out _);

    /// <summary>
    /// Whether <paramref name="value"/> is a host name: dotted labels of letters, digits, and hyphens,
    /// with at least one letter, no label starting or ending with a hyphen, at most 63 characters per
    /// label and 253 in all. No underscore is accepted.
    /// </summary>
    public static bool IsHostName(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxHostNameLength && HostNameFormat().IsMatch(value);

    /// <summary>
    /// Whether <paramref name="value"/> is a host and a port: <c>host:port</c>, or a literal IPv6
    /// address in brackets. An IPv6 address without brackets is refused.
    /// </summary>
    public static bool IsEndpoint(string? value) => TryParseEndpoint(value, out _, out _);

    /// <summary>
    /// Whether <paramref name="value"/> is an endpoint and where. A bracketed IPv6 host comes back
    /// without its brackets.
    /// </summary>
    public static bool TryParseEndpoint(
        string? value,
        out string host,
        out int port)
    {
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // The last colon splits off the port, so "[fe80::1]:51820" yields the bracketed host
        // "[fe80::1]" and port 51820.
        var separator = text.LastIndexOf(':');
        // A colon at index zero means an empty host and is refused.
        if (separator <= 0 || !IsPort(text[(separator + 1)..], out port))
        {
            return false;
        }

        var parsedHost = text[..separator];
        if (parsedHost.StartsWith('[') && parsedHost.EndsWith(']'))
        {
            var literal = parsedHost[1..^1];
            if (!TryParseIpAddress(literal, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            host = literal;
            return true;
        }

        // Any remaining colon means an unbracketed IPv6 address, where the port would be ambiguous
        // with the last group.
        if (parsedHost.Contains(':', StringComparison.Ordinal) || (!IsIpAddress(parsedHost) && !IsHostName(parsedHost)))
        {
            return false;
        }

        host = parsedHost;
        return true;
    }

    /// <summary>
    /// Formats <paramref name="value"/> as an endpoint, giving a bracketed form to an IPv6 host — the one
    /// form WireGuard and every other client parse unambiguously.
    /// </summary>
    public static bool TryFormatEndpoint(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseEndpoint(value, out var host, out var port))
        {
            return false;
        }

        var formattedPort = port.ToString(CultureInfo.InvariantCulture);
        // An IP host is re-rendered canonically, while a host name keeps its original spelling and
        // case.
        if (TryParseIpAddress(host, out var address))
        {
            canonical = address.AddressFamily == AddressFamily.InterNetworkV6
                ? $"[{address}]:{formattedPort}"
                : $"{address}:{formattedPort}";
            return true;
        }

        canonical = $"{host}:{formattedPort}";
        return true;
    }

    /// <summary>
    /// Reformats <paramref name="value"/> into its canonical spelling as <see cref="IPAddress"/> renders
    /// it, keeping the prefix length only when the value carried one.
    /// </summary>
    public static bool TryFormatAddressWithPrefix(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseAddressWithPrefix(value, out var address, out var prefixLength))
        {
            return false;
        }

        canonical = value.Contains('/', StringComparison.Ordinal)
            ? $"{address}/{prefixLength.ToString(CultureInfo.InvariantCulture)}"
            : address.ToString();
        return true;
    }

    /// <summary>
    /// The canonical rendering of a bare IP address accepted by <see cref="IsIpAddress"/>.
    /// </summary>
    public static bool TryFormatIpAddress(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseIpAddress(value?.Trim(), out var address))
        {
            return false;
        }

        canonical = address.ToString();
        return true;
    }

    /// <summary>
    /// Whether <paramref name="port"/> is usable as a UDP or TCP port.
    /// </summary>
    public static bool IsPort(int port) => port is >= 1 and <= MaxPort;

    // A port of up to five decimal digits. Leading zeros are accepted.
    private static bool IsPort(string text, out int port)
    {
        port = 0;
        // Five digits cap the text before parsing; IsPort then rejects 0 and values above 65535,
        // so "00080" is accepted as 80.
        return text.Length is >= 1 and <= 5
            && text.All(char.IsAsciiDigit)
            && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port)
            && IsPort(port);
    }

    private static bool TryParseIpAddress(
        string? value,
        [NotNullWhen(true)] out IPAddress? address)
    {
        address = null;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // An IPv6 address carries a colon and no other form does, and the two have different grammars.
        if (value.Contains(':', StringComparison.Ordinal))
        {
            // A scope identifier names an interface of the machine parsing it, so it cannot identify
            // anything the same way on two machines and is refused.
            return !value.Contains('%', StringComparison.Ordinal)
                && IPAddress.TryParse(value, out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        // The regex runs before IPAddress.TryParse so forms like "0x7f.1" or "127.1", which the
        // parser accepts, are refused.
        return Ipv4Format().IsMatch(value)
            && IPAddress.TryParse(value, out address)
            && address.AddressFamily == AddressFamily.InterNetwork;
    }

    // Four dot-separated decimal octets, each 0-255, no leading zeros: the only form that names one
    // address no matter how a platform's own parser reads the text.
    [GeneratedRegex(
        @"^(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])){3}\z",
        RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 1000)]
    private static partial Regex Ipv4Format();

    // Dot-separated labels of letters, digits, and hyphens, with no label starting or ending with a
    // hyphen and none longer than 63 characters. Every character is an ASCII letter, digit, or hyphen;
    // an accented letter fits none of the alternatives, so no culture can change which strings match.
    // The requirement of at least one letter keeps purely numeric spellings, which a system resolver
    // still reads as addresses, out of the host-name form.
    [GeneratedRegex(
        @"^(?=.*[A-Za-z])([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*\z",
        RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 1000)]
    private static partial Regex HostNameFormat();
}
