using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Platform.Windows.Services;

/// <summary>The state of a service, the process it runs in (0 when none) and its last exit code.</summary>
public sealed record ServiceStatusInfo(TunnelState State, int ProcessId, int ExitCode);

/// <summary>The account a service runs as and its command line.</summary>
public sealed record ServiceConfigurationInfo(string? AccountName, string BinaryPath);
