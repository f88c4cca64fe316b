using System.Globalization;
using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Reads the text of a WireGuard <c>.conf</c> into a <see cref="TunnelConfiguration"/>.
/// </summary>
/// <remarks>
/// Sections and keys are matched without regard to case, and <c>#</c> starts a comment. Two
/// comments carry what WireGuard itself has no key for, so the file stays one WireGuard reads:
/// <c># DisplayName = ...</c> in the interface section and <c># FallbackPort = ...</c> in a peer
/// section. Only the form of each value is read here; whether it is in range is the
/// <see cref="TunnelConfigurationValidator"/>'s call. A key the model has no place for is
/// dropped with a warning.
/// </remarks>
public static class ConfParser
{
    /// <summary>The longest text read.</summary>
    public const int MaxLength = 256 * 1024;

    private const string DisplayNameKey = "DisplayName";

    private const string FallbackPortKey = "FallbackPort";

    /// <summary>Parses <paramref name="text"/> as the configuration of the tunnel <paramref name="name"/>.</summary>
    public static ConfParseResult Parse(string name, string text)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(text);

        var errors = new List<ConfIssue>();
        var warnings = new List<ConfIssue>();
        // The size cap is checked before any splitting.
        if (text.Length > MaxLength)
        {
            errors.Add(new ConfIssue(0, "Conf_TooLarge"));
            return new ConfParseResult(null, errors, warnings);
        }

        Section? device = null;
        var peers = new List<Section>();
        Section? current = null;
        // Splitting on '\n' and trimming '\r' below accepts both LF and CRLF line endings.
        var lines = text.TrimStart('\uFEFF').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            var line = lines[index].TrimEnd('\r');
            // The first '#' ends the content, even when it falls inside a value.
            var comment = line.IndexOf('#', StringComparison.Ordinal);
            if (comment >= 0)
            {
                // The two metadata comments are read as keys of their section.
                if (current is not null && TrySplit(line[(comment + 1)..], out var metaKey, out var metaValue)
                    && (current.IsInterface ? metaKey.Equals(DisplayNameKey, StringComparison.OrdinalIgnoreCase)
                        : metaKey.Equals(FallbackPortKey, StringComparison.OrdinalIgnoreCase)))
                {
                    current.Add(lineNumber, current.IsInterface ? DisplayNameKey : FallbackPortKey, metaValue, errors);
                }
                line = line[..comment];
            }
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var header = line[1..^1].Trim();
                if (header.Equals("Interface", StringComparison.OrdinalIgnoreCase))
                {
                    // A second [Interface] is an error, and its keys join the first one, so they
                    // may be reported again as duplicates.
                    if (device is not null)
                    {
                        errors.Add(new ConfIssue(lineNumber, "Conf_InterfaceDuplicate"));
                    }
                    current = device ??= new Section(true);
                }
                else if (header.Equals("Peer", StringComparison.OrdinalIgnoreCase))
                {
                    // Every [Peer] opens its own section; peers are never merged.
                    current = new Section(false);
                    peers.Add(current);
                }
                else
                {
                    errors.Add(new ConfIssue(lineNumber, "Conf_SectionUnknown"));
                    // Keys under an unknown section are each reported as outside a section.
                    current = null;
                }
                continue;
            }

            if (!TrySplit(line, out var key, out var value))
            {
                errors.Add(new ConfIssue(lineNumber, "Conf_LineInvalid"));
            }
            else if (current is null)
            {
                errors.Add(new ConfIssue(lineNumber, "Conf_KeyOutsideSection", key));
            }
            else if (Canonical(key, current.IsInterface) is { } known)
            {
                current.Add(lineNumber, known, value, errors);
            }
            else
            {
                warnings.Add(new ConfIssue(lineNumber, "Conf_KeyIgnored", key));
            }
        }

        if (device is null)
        {
            errors.Add(new ConfIssue(0, "Conf_InterfaceMissing"));
        }
        // Build runs only on input without structural errors.
        if (errors.Count > 0)
        {
            return new ConfParseResult(null, errors, warnings);
        }

        var configuration = Build(name, device!, peers, errors);
        if (errors.Count > 0)
        {
            // Build can still add key or number errors; the half-built configuration is disposed,
            // not just dropped.
            configuration.Dispose();
            return new ConfParseResult(null, errors, warnings);
        }
        return new ConfParseResult(configuration, errors, warnings);
    }

    private static TunnelConfiguration Build(string name, Section device, List<Section> sections, List<ConfIssue> errors)
    {
        var peers = sections.Select(section => new PeerSection
        {
            PublicKey = section.Key("PublicKey", errors),
            PresharedKey = section.Key("PresharedKey", errors),
            Endpoint = section.Single("Endpoint"),
            FallbackPort = section.Number(FallbackPortKey, errors),
            AllowedIps = section.List("AllowedIPs"),
            PersistentKeepalive = string.Equals(section.Single("PersistentKeepalive"), "off", StringComparison.OrdinalIgnoreCase)
                ? null
                : section.Number("PersistentKeepalive", errors),
        }).ToList();

        var dns = device.List("DNS");
        return new TunnelConfiguration
        {
            Name = name,
            DisplayName = device.Single(DisplayNameKey),
            Interface = new InterfaceSection
            {
                PrivateKey = device.Key("PrivateKey", errors),
                Addresses = device.List("Address"),
                DnsServers = dns.Where(NetworkSyntax.IsIpAddress).ToList(),
                DnsSearchDomains = dns.Where(entry => !NetworkSyntax.IsIpAddress(entry)).ToList(),
                Mtu = device.Number("MTU", errors),
                ListenPort = device.Number("ListenPort", errors),
            },
            Peers = peers,
        };
    }

    private static bool TrySplit(string line, out string key, out string value)
    {
        var equals = line.IndexOf('=', StringComparison.Ordinal);
        // Split at the first '=', so base64 keys ending in '=' keep it: "PrivateKey = abc=" gives
        // "abc=". A line starting with '=' has an empty key and is invalid.
        key = equals > 0 ? line[..equals].Trim() : string.Empty;
        value = equals > 0 ? line[(equals + 1)..].Trim() : string.Empty;
        // A key with an inner space, such as "Allowed IPs", is rejected.
        return key.Length > 0 && !key.Contains(' ', StringComparison.Ordinal);
    }

    /// <summary>The key's spelling in the model, or <c>null</c> for a key it has no place for.</summary>
    private static string? Canonical(string key, bool isInterface)
        => (isInterface ? _interfaceKeys : _peerKeys)
            .FirstOrDefault(known => known.Equals(key, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] _interfaceKeys = ["PrivateKey", "Address", "DNS", "MTU", "ListenPort"];

    private static readonly string[] _peerKeys = ["PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive"];

    /// <summary>Keys that may be written more than once, their lists joined.</summary>
    private static readonly string[] _listKeys = ["Address", "DNS", "AllowedIPs"];

    /// <summary>The values of one section, by key, with the line each came from.</summary>
    private sealed class Section(bool isInterface)
    {
        /// <summary>
        /// Keys arrive in their canonical spelling, so ordinal comparison is enough.
        /// </summary>
        private readonly Dictionary<string, (int Line, List<string> Values)> _values = new(StringComparer.Ordinal);

        public bool IsInterface { get; } = isInterface;

        public void Add(int line, string key, string value, List<ConfIssue> errors)
        {
            if (!_values.TryGetValue(key, out var entry))
            {
                // The line of the first occurrence is the one reported for value errors.
                _values[key] = (line, [value]);
            }
            else if (_listKeys.Contains(key, StringComparer.Ordinal))
            {
                // Each repeated list key adds a line; List later splits every line on commas and
                // drops empty entries.
                entry.Values.Add(value);
            }
            else
            {
                errors.Add(new ConfIssue(line, "Conf_KeyDuplicate", key));
            }
        }

        /// <summary>
        /// Only the first value is used; a repeat of a non-list key has already been reported as an
        /// error.
        /// </summary>
        public string? Single(string key) => _values.TryGetValue(key, out var entry) ? entry.Values[0] : null;

        public IReadOnlyList<string> List(string key)
            => _values.TryGetValue(key, out var entry)
                ? entry.Values.SelectMany(value => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).ToList()
                : Array.Empty<string>();

        public int? Number(string key, List<ConfIssue> errors)
        {
            if (!_values.TryGetValue(key, out var entry))
            {
                return null;
            }
            // NumberStyles.None allows digits only: "-1", "+1", " 1" and values past int.MaxValue
            // are invalid. The range check is left to the validator.
            if (int.TryParse(entry.Values[0], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }
            errors.Add(new ConfIssue(entry.Line, "Conf_NumberInvalid", key));
            return null;
        }

        public TunnelKey? Key(string key, List<ConfIssue> errors)
        {
            if (!_values.TryGetValue(key, out var entry))
            {
                return null;
            }
            if (TunnelKey.TryParse(entry.Values[0], out var parsed))
            {
                return parsed;
            }
            errors.Add(new ConfIssue(entry.Line, "Tunnel_KeyInvalid", key));
            return null;
        }
    }
}
