/*
 * Describes one journal entry: a required sequence, timestamp and code, with optional tunnel,
 * error, version, source and policy details left null when absent.
 */
namespace ZalvaRa.Ipc.Messages;

/// <summary>One entry of the machine event journal.</summary>
public sealed record JournalEvent
{
    /// <summary>
    /// Orders entries; a page request returns only entries whose value is strictly below its
    /// BeforeSequence.
    /// </summary>
    public required long Sequence { get; init; }
    public required DateTimeOffset At { get; init; }
    public required string Code { get; init; }

    public string? TunnelId { get; init; }
    public string? TunnelName { get; init; }
    public string? ErrorCode { get; init; }
    public string? Cause { get; init; }
    public string? Version { get; init; }
    public string? Source { get; init; }
    public long? PolicySerial { get; init; }
}
