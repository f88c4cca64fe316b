using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// One decoded tunnel: the validated configuration and the locked/connect flags the package set.
/// </summary>
public sealed record DeploymentTunnel(
	TunnelConfiguration Configuration,
	bool Locked,
	bool Connect);
