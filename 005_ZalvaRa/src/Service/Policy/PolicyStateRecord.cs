/*
 * Holds persisted policy bookkeeping: last accepted serial, remote entity tag, refresh and failure
 * times, failure text, and a pending connect value.
 */
namespace ZalvaRa.Service.Policy;

public sealed record PolicyStateRecord
{
    public long? LastAcceptedSerial { get; init; }

    public string? RemoteEntityTag { get; init; }

    public DateTimeOffset? RemoteRefreshedAt { get; init; }

    public DateTimeOffset? RemoteFailedAt { get; init; }

    public string? RemoteFailure { get; init; }

    public string? PendingConnect { get; init; }
}
