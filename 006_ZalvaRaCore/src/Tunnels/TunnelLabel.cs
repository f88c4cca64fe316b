namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// A profile-managed label: the tunnel's stored name and the name it is shown under.
/// </summary>
public sealed record TunnelLabel(string Name, string Label);
