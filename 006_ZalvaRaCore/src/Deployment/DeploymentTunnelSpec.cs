namespace ZalvaRa.Core.Deployment;

/// <summary>
/// One tunnel to seal: the subset of <see cref="Tunnels.TunnelConfiguration" /> a provisioning pipeline
/// supplies, plus the two deployment-only flags. Imported configurations are preserved verbatim
/// (host, port, routing, dns); this type carries no per-tunnel profile.
/// </summary>
public sealed class DeploymentTunnelSpec
{
	/// <summary>Shown on the lock screen and the deployment banner (REF-DEPLOYMENT.md §8.3); required.</summary>
	public required string DisplayName { get; init; }

	/// <summary>
	/// Never printed: ToString masks this and PresharedKey, so a logged spec shows only the display
	/// name.
	/// </summary>
	public required string PrivateKey { get; init; }

	public required IReadOnlyList<string> Addresses { get; init; }

	public required string PeerPublicKey { get; init; }

	/// <summary>
	/// Optional; null means the tunnel is sealed without a preshared key.
	/// </summary>
	public string? PresharedKey { get; init; }

	public required string Endpoint { get; init; }

	/// <summary>
	/// Optional; null means no fallback port is sealed for this tunnel.
	/// </summary>
	public int? FallbackPort { get; init; }

	public required IReadOnlyList<string> AllowedIps { get; init; }

	public IReadOnlyList<string> Dns { get; init; } = [];

	public IReadOnlyList<string> SearchDomains { get; init; } = [];

	public int? Mtu { get; init; }

	/// <summary>
	/// Optional; null leaves keepalive unset in the sealed tunnel.
	/// </summary>
	public int? PersistentKeepalive { get; init; }

	/// <summary>Import only: shown but not deletable or editable (REF-DEPLOYMENT.md §8.4).</summary>
	public bool Locked { get; init; } = true;

	/// <summary>Import only: connect immediately at the end of a successful import (REF-DEPLOYMENT.md §8.4).</summary>
	public bool Connect { get; init; }

	/// <summary>
	/// Overrides the printed form so secrets never reach logs; any new secret property must be
	/// masked here too.
	/// </summary>
	public override string ToString() => $"DeploymentTunnelSpec {{ DisplayName = {DisplayName}, PrivateKey = ****, PresharedKey = **** }}";
}
