using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// The <c>[Interface]</c> section of a WireGuard configuration: the local device side.
/// </summary>
public sealed class InterfaceSection
{
    /// <summary>
    /// Disposed by the owning TunnelConfiguration, not by the section itself.
    /// </summary>
    public TunnelKey? PrivateKey { get; init; }

    /// <summary>The device's addresses, each with its prefix length.</summary>
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();

    /// <summary>The DNS servers, as IP addresses.</summary>
    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();

    /// <summary>The DNS search domains, written among the servers of the <c>DNS</c> key.</summary>
    public IReadOnlyList<string> DnsSearchDomains { get; init; } = Array.Empty<string>();

    public int? Mtu { get; init; }

    public int? ListenPort { get; init; }

    /// <summary>
    /// The private key is left out, so the text can go to logs.
    /// </summary>
    public override string ToString() =>
        $"InterfaceSection {{ Addresses = [{string.Join(", ", Addresses)}], DnsServers = [{string.Join(", ", DnsServers)}], Mtu = {Mtu}, ListenPort = {ListenPort}, PrivateKey = **** }}";
}
