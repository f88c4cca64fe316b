using System.Net;
using FluentValidation;
using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Shape rules for a tunnel configuration.
/// </summary>
/// <remarks>
/// Checks that any file has to pass: that the name is valid, that the display name, when one
/// is held, is valid, that every section holds, and that no two peers share a public key.
/// Whether an endpoint host resolves is left to the operating system.
/// </remarks>
public sealed class TunnelConfigurationValidator : AbstractValidator<TunnelConfiguration>
{
    /// <summary>The smallest MTU the contracts allow.</summary>
    public const int MinMtu = 1280;

    /// <summary>The largest MTU the contracts allow, the usual default for Wireguard.</summary>
    public const int MaxMtu = 1420;

    /// <summary>The largest port and the largest keepalive, both bounded by an unsigned sixteen-bit.</summary>
    public const int MaxKeepalive = 65535;

    /// <summary>The longest address, DNS server or search-domain list the contracts allow.</summary>
    public const int MaxListEntries = 32;

    /// <summary>The longest list of a peer's allowed network prefixes.</summary>
    public const int MaxAllowedIps = 512;

    /// <summary>The largest number of peers a configuration may hold.</summary>
    public const int MaxPeers = 64;

    /// <summary>
    /// Each rule reports through a resource key; where a number follows the key, it is the argument
    /// handed to that message.
    /// </summary>
    public TunnelConfigurationValidator()
    {
        // The name sits in the path, so it is held to its own narrow set; the display name
        // is only the string the user reads.
        RuleFor(configuration => configuration.Name)
            .Must(TunnelName.IsValid)
            .WithResource<TunnelConfiguration, string>("Tunnel_NameInvalid", TunnelName.Length);
        // A display name is optional, so a null one is never checked; an empty or all-blank one
        // that is held is refused by the display-name check.
        RuleFor(configuration => configuration.DisplayName)
            .Must(TunnelDisplayName.IsValid)
            .When(configuration => configuration.DisplayName is not null)
            .WithResource<TunnelConfiguration, string>("Tunnel_DisplayNameInvalid", TunnelDisplayName.MaxLength);

        // The interface section is checked as a whole by its own validator once it is not null.
        RuleFor(configuration => configuration.Interface).NotNull().SetValidator(new InterfaceSectionValidator());

        // Three checks run in order on the list: at least one peer, at most MaxPeers peers, and no
        // public key twice.
        RuleFor(configuration => configuration.Peers)
            .NotEmpty()
            .WithResource<TunnelConfiguration, IReadOnlyList<PeerSection>>("Tunnel_PeerRequired")
            .Must(peers => peers.Count <= MaxPeers)
            .WithResource<TunnelConfiguration, IReadOnlyList<PeerSection>>("Tunnel_TooManyEntries", MaxPeers)
            .Must(HaveDistinctPublicKeys)
            .WithResource<TunnelConfiguration, IReadOnlyList<PeerSection>>("Tunnel_PeerDuplicate");
        // Each peer is also checked on its own, so a peer with no key is reported by the peer rule
        // rather than by the duplicate check.
        RuleForEach(configuration => configuration.Peers).SetValidator(new PeerSectionValidator());
    }

    /// <summary>
    /// Whether an address can name the device itself: not the all-zero wildcard, and not a
    /// zero-length prefix, which reaches every address. An address that does not parse is
    /// left to the syntax rule.
    /// </summary>
    private static bool IsDeviceAddress(string value) =>
        !NetworkSyntax.TryParseAddressWithPrefix(value, out var address, out var prefixLength)
        || (prefixLength > 0 && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any));

    /// <summary>Whether no two peers hold the same public key.</summary>
    private static bool HaveDistinctPublicKeys(IReadOnlyList<PeerSection> peers)
    {
        // Peers without a key are left to their own rule.
        var publicKeys = peers.Select(peer => peer.PublicKey).OfType<TunnelKey>().ToList();
        // Every pair is compared once, which is quadratic; at MaxPeers peers that is at most 64 *
        // 63 / 2 = 2016 comparisons.
        for (var first = 0; first < publicKeys.Count; first++)
        {
            for (var second = first + 1; second < publicKeys.Count; second++)
            {
                if (publicKeys[first].Equals(publicKeys[second]))
                {
                    // One repeated key is enough to fail the whole list.
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>The local device side of a configuration.</summary>
    private sealed class InterfaceSectionValidator : AbstractValidator<InterfaceSection>
    {
        public InterfaceSectionValidator()
        {
            // The section has no use without a private key, so a missing one is its own error.
            RuleFor(section => section.PrivateKey)
                .NotNull()
                .WithResource<InterfaceSection, TunnelKey>("Tunnel_PrivateKeyRequired");

            // At least one address is required, and at most MaxListEntries of them.
            RuleFor(section => section.Addresses)
                .NotEmpty()
                .WithResource<InterfaceSection, IReadOnlyList<string>>("Tunnel_AddressRequired")
                .Must(addresses => addresses.Count <= MaxListEntries)
                .WithResource<InterfaceSection, IReadOnlyList<string>>("Tunnel_TooManyEntries", MaxListEntries);
            // Syntax is checked before device use; IsDeviceAddress lets an unparseable address
            // through, so it is reported only once.
            RuleForEach(section => section.Addresses)
                .Must(NetworkSyntax.IsAddressWithPrefix)
                .WithResource<InterfaceSection, string>("Tunnel_AddressInvalid")
                .Must(IsDeviceAddress)
                .WithResource<InterfaceSection, string>("Tunnel_AddressNotDevice");

            // DNS servers may be left empty; only their count and each entry's form are checked.
            RuleFor(section => section.DnsServers)
                .Must(servers => servers.Count <= MaxListEntries)
                .WithResource<InterfaceSection, IReadOnlyList<string>>("Tunnel_TooManyEntries", MaxListEntries);
            RuleForEach(section => section.DnsServers)
                .Must(NetworkSyntax.IsIpAddress)
                .WithResource<InterfaceSection, string>("Tunnel_DnsServerInvalid");

            // Search domains, like DNS servers, may be empty, and each one must be a host name.
            RuleFor(section => section.DnsSearchDomains)
                .Must(domains => domains.Count <= MaxListEntries)
                .WithResource<InterfaceSection, IReadOnlyList<string>>("Tunnel_TooManyEntries", MaxListEntries);
            RuleForEach(section => section.DnsSearchDomains)
                .Must(NetworkSyntax.IsHostName)
                .WithResource<InterfaceSection, string>("Tunnel_SearchDomainInvalid");

            // A null MTU means none is set; otherwise it must lie from 1280 to 1420, both
            // included.
            RuleFor(section => section.Mtu)
                .Must(mtu => mtu is null or >= MinMtu and <= MaxMtu)
                .WithResource<InterfaceSection, int?>("Tunnel_MtuOutOfRange", MinMtu, MaxMtu);

            // A port of zero is allowed, and the port is bounded by the same sixteen-bit maximum
            // as the keepalive.
            RuleFor(section => section.ListenPort)
                .Must(port => port is null or >= 0 and <= NetworkSyntax.MaxPort)
                .WithResource<InterfaceSection, int?>("Tunnel_ListenPortOutOfRange", NetworkSyntax.MaxPort);
        }
    }

    /// <summary>One remote key's authorised routes and reachability.</summary>
    private sealed class PeerSectionValidator : AbstractValidator<PeerSection>
    {
        public PeerSectionValidator()
        {
            RuleFor(peer => peer.PublicKey)
                .NotNull()
                .WithResource<PeerSection, TunnelKey>("Tunnel_PeerPublicKeyRequired");

            // A peer needs at least one allowed prefix, and at most MaxAllowedIps of them.
            RuleFor(peer => peer.AllowedIps)
                .NotEmpty()
                .WithResource<PeerSection, IReadOnlyList<string>>("Tunnel_AllowedIpsRequired")
                .Must(networks => networks.Count <= MaxAllowedIps)
                .WithResource<PeerSection, IReadOnlyList<string>>("Tunnel_TooManyEntries", MaxAllowedIps);
            RuleForEach(peer => peer.AllowedIps)
                .Must(NetworkSyntax.IsAddressWithPrefix)
                .WithResource<PeerSection, string>("Tunnel_AllowedIpInvalid");

            // The host is resolved at connect time, so it is not checked against DNS.
            RuleFor(peer => peer.Endpoint)
                .Must(NetworkSyntax.IsEndpoint)
                .When(peer => peer.Endpoint is not null)
                .WithResource<PeerSection, string>("Tunnel_EndpointInvalid");

            // A fallback port with no endpoint has nothing to fall back on.
            RuleFor(peer => peer.FallbackPort)
                .Must(port => port is null || NetworkSyntax.IsPort(port.Value))
                .WithResource<PeerSection, int?>("Tunnel_FallbackPortOutOfRange", NetworkSyntax.MaxPort);
            // A whitespace-only endpoint counts as absent here, so a fallback port beside it is
            // refused.
            RuleFor(peer => peer.FallbackPort)
                .Null()
                .When(peer => string.IsNullOrWhiteSpace(peer.Endpoint))
                .WithResource<PeerSection, int?>("Tunnel_FallbackPortWithoutEndpoint");

            // A keepalive of zero is allowed; null means none is set.
            RuleFor(peer => peer.PersistentKeepalive)
                .Must(seconds => seconds is null or >= 0 and <= MaxKeepalive)
                .WithResource<PeerSection, int?>("Tunnel_KeepaliveOutOfRange", MaxKeepalive);
        }
    }
}
