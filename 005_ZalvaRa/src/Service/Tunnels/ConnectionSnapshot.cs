/*
 * Immutable snapshot of tunnel connection state, with byte counters and an optional error code;
 * init-only properties add a display name and an end cause.
 */
namespace ZalvaRa.Service.Tunnels;

public sealed record ConnectionSnapshot(
    string Status,
    string? ActiveTunnel,
    DateTimeOffset? ConnectedSince,
    DateTimeOffset? LastHandshake,
    long ReceivedBytes,
    long SentBytes,
    string? ErrorCode)
{
    public static ConnectionSnapshot Disconnected { get; } =
        new("disconnected", null, null, null, 0, 0, null);

    public string? ActiveDisplayName { get; init; }

    public string? EndCause { get; init; }

    /// <summary>
    /// True only for "connected", "connecting" or "disconnecting"; "disconnected" and any other
    /// status give false.
    /// </summary>
    public bool HasActiveTunnel =>
        Status is "connected" or "connecting" or "disconnecting";
}
