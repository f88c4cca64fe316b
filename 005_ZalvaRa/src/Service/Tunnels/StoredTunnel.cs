using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Service.Tunnels;

/// <summary>
/// A configuration queued for storage: which one, and whether it replaces a
/// stored tunnel with the same display name.
/// </summary>
public sealed record StoredTunnel(TunnelConfiguration Configuration, bool Replaced);
