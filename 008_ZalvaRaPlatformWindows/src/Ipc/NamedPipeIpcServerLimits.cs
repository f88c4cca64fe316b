namespace ZalvaRa.Platform.Windows.Ipc;

/// <summary>The resilience parameters of the pipe listener.</summary>
internal sealed record NamedPipeIpcServerLimits(
    int MaxConnections,
    int MaxConnectionsPerUser,
    IpcSessionTimeouts Session,
    TimeSpan InitialRetryDelay,
    TimeSpan MaxRetryDelay)
{
    /// <summary>The defaults used in production.</summary>
    public static NamedPipeIpcServerLimits Default { get; } = new(
        NamedPipeIpcServer.DefaultMaxConnections,
        NamedPipeIpcServer.DefaultMaxConnectionsPerUser,
        IpcSessionTimeouts.Default,
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(30));
}
