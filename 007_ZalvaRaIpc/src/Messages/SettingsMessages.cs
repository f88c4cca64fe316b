/*
 * Holds the request messages for saving settings toggles and a tunnel with its peers; both tunnel
 * classes override ToString to print key fields as ****.
 */
using System;
using System.Collections.Generic;

namespace ZalvaRa.Ipc.Messages;

// Save toggles.
public sealed record SaveSettingsRequest
{
    public bool? AutoConnect { get; init; }
    public bool? StartWithWindows { get; init; }
}

public sealed class SaveTunnelPeer
{
    public required string PublicKey { get; init; }
    public string? PresharedKey { get; init; }
    public bool RemovePresharedKey { get; init; }
    public string? Endpoint { get; init; }
    public int? FallbackPort { get; init; }
    public IReadOnlyList<string> AllowedIps { get; set; } = Array.Empty<string>();
    public int? PersistentKeepalive { get; init; }
    /// <summary>
    /// A given preshared key prints as **** even when RemovePresharedKey is also set; "remove"
    /// shows only without a key, otherwise "keep".
    /// </summary>
    public override string ToString() =>
        $"SaveTunnelPeer {{ Endpoint = {Endpoint}, PresharedKey = {(PresharedKey is not null ? "****" : RemovePresharedKey ? "remove" : "keep")} }}";
}

public sealed class SaveTunnelRequest
{
    public string? Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>Omit to keep the currently stored tunnel private key.</summary>
    public string? PrivateKey { get; init; }

    /// <summary>
    /// These lists have public setters, unlike the init-only members, and start as empty arrays
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> DnsServers { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> DnsSearchDomains { get; set; } = Array.Empty<string>();
    public int? Mtu { get; init; }
    public int? ListenPort { get; init; }
    public required IReadOnlyList<SaveTunnelPeer> Peers { get; init; }

    /// <summary>
    /// Only the peer count is printed, so no peer key reaches the output.
    /// </summary>
    public override string ToString() =>
        $"SaveTunnelRequest {{ Id = {Id}, DisplayName = {DisplayName}, PrivateKey = {(PrivateKey is not null ? "****" : "keep")}, Peers = {Peers.Count} }}";
}
