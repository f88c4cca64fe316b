using FluentValidation.Results;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Crypto;

namespace ZalvaRa.Service.Ipc;

/// <summary>
/// Turns the tunnel requests of the IPC into stored configurations, and stored configurations
/// into the details a caller sees. Every configuration built here passes the same validator the
/// store applies; a refused one is disposed before the issues are returned.
/// </summary>
public static class TunnelRequestMapper
{
    private static readonly TunnelConfigurationValidator _validator = new();

    /// <summary>
    /// The details of a stored tunnel. Without <paramref name="viewCredentials"/> only its identity
    /// and state are given: no key, address, DNS server or peer.
    /// </summary>
    public static TunnelDetails ToDetails(
        TunnelConfiguration tunnel, bool isActive, bool isLocked, IKeyPairGenerator keys, bool viewCredentials)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        ArgumentNullException.ThrowIfNull(keys);
        var details = new TunnelDetails
        {
            Id = tunnel.Name,
            DisplayName = tunnel.EffectiveDisplayName,
            IsActive = isActive,
            IsLocked = isLocked,
        };
        if (!viewCredentials)
        {
            return details;
        }

        string? publicKey = null;
        if (tunnel.Interface.PrivateKey is { } privateKey)
        {
            using var derived = keys.DerivePublicKey(privateKey);
            publicKey = derived.ToBase64String();
        }
        return details with
        {
            PublicKey = publicKey,
            HasPrivateKey = tunnel.Interface.PrivateKey is not null,
            Addresses = tunnel.Interface.Addresses,
            DnsServers = tunnel.Interface.DnsServers,
            DnsSearchDomains = tunnel.Interface.DnsSearchDomains,
            Mtu = tunnel.Interface.Mtu,
            ListenPort = tunnel.Interface.ListenPort,
            Peers = tunnel.Peers.Select(peer => new TunnelPeerDetails
            {
                PublicKey = peer.PublicKey?.ToBase64String() ?? string.Empty,
                HasPresharedKey = peer.PresharedKey is not null,
                Endpoint = peer.Endpoint,
                FallbackPort = peer.FallbackPort,
                AllowedIps = peer.AllowedIps,
                PersistentKeepalive = peer.PersistentKeepalive,
            }).ToList(),
        };
    }

    /// <summary>
    /// The configuration a save asks for, under <paramref name="tunnelId"/>. A key the request
    /// leaves out is kept from <paramref name="existing"/>: the private key, and the pre-shared
    /// key of a peer whose public key is unchanged. <c>null</c> with the issues when refused.
    /// </summary>
    public static TunnelConfiguration? FromSaveRequest(
        SaveTunnelRequest request, string tunnelId, TunnelConfiguration? existing, out IReadOnlyList<ValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(request);
        List<ValidationIssue> found = [];
        var privateKey = request.PrivateKey is null
            ? existing?.Interface.PrivateKey?.Clone()
            : ParseKey(request.PrivateKey, "interface.privateKey", found);

        List<PeerSection> peers = [];
        for (var index = 0; index < request.Peers.Count; index++)
        {
            var peer = request.Peers[index];
            var publicKey = ParseKey(peer.PublicKey, $"peers[{index}].publicKey", found);
            TunnelKey? presharedKey = null;
            if (peer.PresharedKey is not null)
            {
                presharedKey = ParseKey(peer.PresharedKey, $"peers[{index}].presharedKey", found);
            }
            else if (!peer.RemovePresharedKey && publicKey is not null)
            {
                // A pre-shared key belongs to one server: it is kept only while the peer's public
                // key stays the same.
                presharedKey = existing?.Peers
                    .FirstOrDefault(stored => publicKey.Equals(stored.PublicKey))?.PresharedKey?.Clone();
            }
            peers.Add(new PeerSection
            {
                PublicKey = publicKey,
                PresharedKey = presharedKey,
                Endpoint = peer.Endpoint,
                FallbackPort = peer.FallbackPort,
                AllowedIps = peer.AllowedIps,
                PersistentKeepalive = peer.PersistentKeepalive,
            });
        }

        var configuration = new TunnelConfiguration
        {
            Name = tunnelId,
            DisplayName = TunnelDisplayName.Normalize(request.DisplayName),
            Interface = new InterfaceSection
            {
                PrivateKey = privateKey,
                Addresses = request.Addresses,
                DnsServers = request.DnsServers,
                DnsSearchDomains = request.DnsSearchDomains,
                Mtu = request.Mtu,
                ListenPort = request.ListenPort,
            },
            Peers = peers,
        };
        return Validated(configuration, found, out issues);
    }

    /// <summary>
    /// The configuration of an imported <c>.conf</c>, under <paramref name="tunnelId"/> and the
    /// requested display name. The parser's warnings come back with it; <c>null</c> with the errors
    /// (and the warnings) when refused.
    /// </summary>
    public static TunnelConfiguration? FromImportRequest(
        ImportTunnelRequest request, string tunnelId, out IReadOnlyList<ValidationIssue> warnings)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parse = ConfParser.Parse(tunnelId, request.ConfText);
        List<ValidationIssue> found = [.. parse.Warnings.Select(issue => FromConf(issue, true))];
        if (!parse.Succeeded)
        {
            parse.Configuration?.Dispose();
            found.AddRange(parse.Errors.Select(issue => FromConf(issue, false)));
            warnings = found;
            return null;
        }

        var configuration = new TunnelConfiguration
        {
            Name = tunnelId,
            DisplayName = TunnelDisplayName.Normalize(request.DisplayName),
            Interface = parse.Configuration.Interface,
            Peers = parse.Configuration.Peers,
        };
        return Validated(configuration, found, out warnings);
    }

    private static TunnelConfiguration? Validated(
        TunnelConfiguration configuration, List<ValidationIssue> found, out IReadOnlyList<ValidationIssue> issues)
    {
        found.AddRange(_validator.Validate(configuration).Errors.Select(FromFailure));
        issues = found;
        if (found.All(issue => issue.IsWarning))
        {
            return configuration;
        }
        configuration.Dispose();
        return null;
    }

    private static TunnelKey? ParseKey(string value, string field, List<ValidationIssue> issues)
    {
        if (TunnelKey.TryParse(value, out var key))
        {
            return key;
        }
        issues.Add(new ValidationIssue { Field = field, Code = "Tunnel_KeyInvalid" });
        return null;
    }

    private static ValidationIssue FromConf(ConfIssue issue, bool isWarning) => new()
    {
        Field = "confText",
        Code = issue.Code,
        Line = issue.LineNumber,
        Key = issue.Key,
        IsWarning = isWarning,
    };

    /// <summary>
    /// The validator's path in the request's spelling: "Peers[0].Endpoint" becomes
    /// "peers[0].endpoint".
    /// </summary>
    private static ValidationIssue FromFailure(ValidationFailure failure) => new()
    {
        Field = string.Join('.', failure.PropertyName.Split('.')
            .Select(part => part.Length == 0 ? part : char.ToLowerInvariant(part[0]) + part[1..])),
        Code = failure.ErrorCode,
    };
}
