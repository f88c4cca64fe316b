namespace ZalvaRa.Ipc.Messages;

/// <summary>Full tunnel configuration returned by <c>TunnelService.GetTunnelAsync</c>.</summary>
public sealed record TunnelDetails
{
	/// <summary>Tunnel identifier matching the configuration file name.</summary>
	public required string Id { get; init; }

	/// <summary>Human-readable tunnel name.</summary>
	public required string DisplayName { get; init; }

	/// <summary><see langword="true"/> when the configuration file is DPAPI-protected and cannot be decrypted by the current user.</summary>
	public bool IsLocked { get; init; }

	/// <summary><see langword="true"/> when the tunnel is currently active.</summary>
	public bool IsActive { get; init; }

	/// <summary>Public key of the local interface. <see langword="null"/> when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public string? PublicKey { get; init; }

	/// <summary><see langword="true"/> when a private key is present.</summary>
	public bool HasPrivateKey { get; init; }

	/// <summary>IP / CIDR addresses assigned to the local interface. Empty when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public IReadOnlyList<string> Addresses { get; set; } = [];

	/// <summary>DNS servers from the <c>DNS =</c> entry. Empty when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public IReadOnlyList<string> DnsServers { get; set; } = [];

	/// <summary>Split-DNS search domains derived from <c>DNS =</c> non-IP entries and the <c>PostUp</c> parameter. Empty when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public IReadOnlyList<string> DnsSearchDomains { get; set; } = [];

	/// <summary>MTU from the configuration; <see langword="null"/> when the key is absent or when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public int? Mtu { get; init; }

	/// <summary>Listen port; <see langword="null"/> when not configured or when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public int? ListenPort { get; init; }

	/// <summary>Peer entries parsed from the configuration. Empty when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public IReadOnlyList<TunnelPeerDetails> Peers { get; set; } = [];

	/// <summary>Non-fatal validation warnings surfaced by the configuration parser. Empty when <see cref="IsLocked"/> is <see langword="true"/>.</summary>
	public IReadOnlyList<ValidationIssue> Warnings { get; init; } = [];
}
