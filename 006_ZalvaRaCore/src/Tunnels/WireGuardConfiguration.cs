using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// One <c>[Peer]</c> section of a WireGuard configuration.
/// </summary>
public sealed class PeerSection
{
    /// <summary>
    /// These keys are disposed by the owning TunnelConfiguration, not by the peer itself.
    /// </summary>
    public TunnelKey? PublicKey { get; init; }

    public TunnelKey? PresharedKey { get; init; }

    /// <summary>
    /// The endpoint exactly as the configuration wrote it — possibly a hostname rather than an
    /// IP address — or <c>null</c> if the peer section has no endpoint.
    /// </summary>
    public string? Endpoint { get; init; }

    /// <summary>
    /// An optional per-peer fallback endpoint port.
    /// </summary>
    public int? FallbackPort { get; init; }

    /// <summary>
    /// The peer's allowed IPs.
    /// </summary>
    public IReadOnlyList<string> AllowedIps { get; init; } = Array.Empty<string>();

    public int? PersistentKeepalive { get; init; }

    /// <summary>
    /// The public key is left out and the pre-shared key is masked, so the text can go to logs.
    /// </summary>
    public override string ToString() =>
        $"PeerSection {{ Endpoint = {Endpoint}, FallbackPort = {FallbackPort}, AllowedIps = [{string.Join(", ", AllowedIps)}], PresharedKey = {(PresharedKey is null ? "none" : "****")} }}";
}

/// <summary>
/// A parsed WireGuard configuration, the in-memory form of a provisioned <c>.conf</c>.
/// </summary>
public sealed class TunnelConfiguration : IDisposable
{
    public required string Name { get; init; }

    /// <summary>
    /// The optional name the tunnel is shown under.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// The tunnel name as the product shows and refers to it, falling back to <see cref="Name"/>.
    /// </summary>
    public string EffectiveDisplayName => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;

    public required InterfaceSection Interface { get; init; }

    public IReadOnlyList<PeerSection> Peers { get; init; } = Array.Empty<PeerSection>();

    /// <summary>
    /// Never shows the private key: it is the one field that must not reach any log.
    /// </summary>
    public override string ToString() =>
        $"TunnelConfiguration {{ Name = {Name}, DisplayName = {DisplayName}, Peers = {Peers.Count}, PrivateKey = **** }}";

    /// <summary>
    /// Disposes the configuration's key material: the private key and every peer's public and
    /// pre-shared keys.
    /// </summary>
    public void Dispose()
    {
        // Disposing twice relies on TunnelKey tolerating repeated disposal; the configuration
        // itself keeps no disposed flag.
        Interface.PrivateKey?.Dispose();
        foreach (var peer in Peers)
        {
            peer.PublicKey?.Dispose();
            peer.PresharedKey?.Dispose();
        }
    }
}
