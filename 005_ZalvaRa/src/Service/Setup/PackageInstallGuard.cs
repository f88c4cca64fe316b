using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Holds the tunnel policy in force when a rule package is installed.
/// </summary>
public sealed record PackageInstallGuard(TunnelPolicy CurrentPolicy);
