/*
 * A status record and its tunnel labels, both with string forms that leave out personal fields.
 * Unset values default to State "unknown", false flags, zero serials and null text.
 */
namespace ZalvaRa.Ipc.Messages;

public sealed record DeviceStatus
{
    public string State { get; init; } = "unknown";
    public string? LastKnownState { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
    public bool UpdatePending { get; init; }
    public long UpdateSerial { get; init; }
    public bool UpdateInterruptsTunnel { get; init; }
    public bool UpdateRefused { get; init; }
    public long UpdateNoticeId { get; init; }
    public bool NeedsNewKey { get; init; }
    public string? FirstName { get; init; }
    public string? ProfileName { get; init; }
    public IReadOnlyList<DeviceTunnelLabel>? TunnelLabels { get; init; }

    /// <summary>
    /// Example: State "connected" with a pending update formats as "connected (update pending:
    /// True)". Names and labels are not shown.
    /// </summary>
    public override string ToString() => $"{State} (update pending: {UpdatePending})";
}

public sealed record DeviceTunnelLabel
{
    public required string Name { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// Returns a fixed mask, so formatting a label never prints its Name or Label.
    /// </summary>
    public override string ToString() => "****";
}
