/*
 * Immutable session history: a list of SessionRecord entries that defaults to empty, plus an
 * optional Current entry. MaxSessions is exposed as a constant limit of 50.
 */
namespace ZalvaRa.Ipc.Messages;

public sealed record SessionList
{
    public const int MaxSessions = 50;

    public IReadOnlyList<SessionRecord> Sessions { get; init; } = Array.Empty<SessionRecord>();

    public SessionRecord? Current { get; init; }
}

public sealed record SessionRecord
{
    public required string TunnelId { get; init; }

    public required string TunnelName { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset? EndedAt { get; init; }

    public long ReceivedBytes { get; init; }

    public long SentBytes { get; init; }

    public string? EndCause { get; init; }
}
