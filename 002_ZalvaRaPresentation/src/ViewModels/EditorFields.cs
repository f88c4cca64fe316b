/*
 * Turns validation paths reported by the validator into the fixed field identifiers the editor
 * shell uses to place error messages. FromPath trims the path and strips every bracketed numeric
 * index, so that all entries of a collection share one key. It then looks the result up in a
 * case-insensitive table, and blank or unmatched paths fall back to General.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Stable validation field identifiers exposed to the editor shell.
/// </summary>
public static partial class EditorFields
{
    public const string Name = "Name";
    public const string PrivateKey = "PrivateKey";
    public const string Addresses = "Addresses";
    public const string DnsServers = "DnsServers";
    public const string SearchDomains = "SearchDomains";
    public const string Mtu = "Mtu";
    public const string ServerPublicKey = "ServerPublicKey";
    public const string PresharedKey = "PresharedKey";
    public const string Endpoint = "Endpoint";
    public const string FallbackPort = "FallbackPort";
    public const string AllowedIps = "AllowedIps";
    public const string Keepalive = "Keepalive";
    public const string General = "General";

    /// <summary>
    /// Several paths share one field; for example, both name and displayName map to Name. The
    /// OrdinalIgnoreCase comparer makes PEERS.ENDPOINT match the same entry as peers.endpoint.
    /// </summary>
    private static readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["name"] = Name,
        ["displayName"] = Name,
        ["privateKey"] = PrivateKey,
        ["interface.privateKey"] = PrivateKey,
        ["interface.addresses"] = Addresses,
        ["interface.dnsServers"] = DnsServers,
        ["interface.dnsSearchDomains"] = SearchDomains,
        ["interface.mtu"] = Mtu,
        ["peers.publicKey"] = ServerPublicKey,
        ["peers.presharedKey"] = PresharedKey,
        ["peers.endpoint"] = Endpoint,
        ["peers.fallbackPort"] = FallbackPort,
        ["peers.allowedIps"] = AllowedIps,
        ["peers.persistentKeepalive"] = Keepalive
    };

    /// <summary>
    /// Matches only digits inside square brackets, so [0] or [12] is removed while non-numeric
    /// brackets stay, and matching is capped at 1000 milliseconds.
    /// </summary>
    [GeneratedRegex(@"\[\d+\]", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex IndexPattern();

    /// <summary>
    /// Maps FluentValidation paths, including collection indexes, to a form field.
    /// </summary>
    /// <param name="path">The validation path.</param>
    /// <returns>The field identifier, or a general field for unknown paths.</returns>
    public static string FromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return General;
        // Example: "peers[1].allowedIps[3]" becomes "peers.allowedIps", which maps to AllowedIps.
        string normalized = IndexPattern().Replace(path.Trim(), string.Empty);
        return _paths.TryGetValue(normalized, out string? field) ? field : General;
    }
}
