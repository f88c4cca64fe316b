/*
 * Immutable record that holds one status snapshot: connection state, traffic counters, flags for
 * each action and policy refresh details. Every property is required, so an object initializer
 * must set all of them, nullable ones included, or compilation fails.
 */
using System;

namespace ZalvaRa.Cli.Output.Json;

/// <summary>
/// JSON status model for `status`. Includes UI-facing action capability fields and stable policy refresh
/// warning metadata.
/// </summary>
internal sealed record StatusOutput
{
    public required string Status { get; init; }

    public required string ActiveTunnel { get; init; }

    public required string ActiveTunnelDisplayName { get; init; }

    /// <summary>
    /// The type is nullable but the property is required, so the caller must assign null explicitly
    /// when there is no value.
    /// </summary>
    public required DateTimeOffset? ConnectedSince { get; init; }

    public required DateTimeOffset? LastHandshake { get; init; }

    /// <summary>
    /// These are plain long counters with no unit conversion applied here.
    /// </summary>
    public required long ReceivedBytes { get; init; }

    public required long SentBytes { get; init; }

    public required string ErrorCode { get; init; }

    public required bool ManualTunnelsAllowed { get; init; }

    public required bool CanConnect { get; init; }

    public required bool CanDisconnect { get; init; }

    public required bool CanManageTunnels { get; init; }

    public required bool CanAddTunnels { get; init; }

    public required bool CanEditTunnels { get; init; }

    public required bool CanDeleteTunnels { get; init; }

    public required bool CanImportTunnels { get; init; }

    public required bool CanViewDetails { get; init; }

    public required string PolicySource { get; init; }

    public required string PolicyErrorCode { get; init; }

    public required DateTimeOffset? PolicyRefreshedAt { get; init; }

    public required bool PolicyRefreshFailed { get; init; }
}
