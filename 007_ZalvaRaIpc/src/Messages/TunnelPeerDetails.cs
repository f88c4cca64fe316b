namespace ZalvaRa.Ipc.Messages;

/// <summary>Details for a single peer in a tunnel configuration.</summary>
public sealed record TunnelPeerDetails
{
	/// <summary>Base-64 encoded public key of the peer.</summary>
	public required string PublicKey { get; init; }

	/// <summary><see langword="true"/> when the peer has a preshared key.</summary>
	public bool HasPresharedKey { get; init; }

	/// <summary>Remote endpoint in <c>host:port</c> format, or <see langword="null"/> when not specified.</summary>
	public string? Endpoint { get; init; }

	/// <summary>Fallback port extracted from the hostname's <c>:port</c> suffix; <see langword="null"/> when absent or already in <see cref="Endpoint"/>.</summary>
	public int? FallbackPort { get; init; }

	/// <summary>CIDR blocks routed through this peer (e.g. <c>10.0.0.0/8</c>).</summary>
	public IReadOnlyList<string> AllowedIps { get; set; } = [];

	/// <summary>Persistent keepalive interval in seconds; <see langword="null"/> when not configured.</summary>
	public int? PersistentKeepalive { get; init; }
}
