/*
 * Immutable record describing the service's state: connection status and tunnel, traffic byte
 * counters, capability flags, policy origin and refresh outcome, update, profile, device-token and
 * device details. Values are set only through object initializers, and Status must always be
 * supplied. Record equality compares every property, so two snapshots with the same values are
 * equal.
 */
namespace ZalvaRa.Ipc.Messages;

public sealed record ServiceState
{
    public required string Status { get; init; }

    public string? ActiveTunnel { get; init; }

    public string? ActiveTunnelDisplayName { get; init; }

    public DateTimeOffset? ConnectedSince { get; init; }

    public DateTimeOffset? LastHandshake { get; init; }

    public long ReceivedBytes { get; init; }

    public long SentBytes { get; init; }

    public string? ErrorCode { get; init; }

    public bool ManualTunnelsAllowed { get; init; }

    public bool CanConnect { get; init; }

    public bool CanDisconnect { get; init; }

    public bool CanManageTunnels { get; init; }

    public bool CanAddTunnels { get; init; }

    public bool CanEditTunnels { get; init; }

    public bool CanDeleteTunnels { get; init; }

    public bool CanImportTunnels { get; init; }

    public bool CanViewDetails { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a reader can enumerate it without a null check when an
    /// initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<string> OperationsManagedByPolicy { get; init; } = Array.Empty<string>();

    public string PolicySource { get; init; } = "default";

    public string? PolicyErrorCode { get; init; }

    public DateTimeOffset? PolicyRefreshedAt { get; init; }

    public bool PolicyRefreshFailed { get; init; }

    public UpdateStatus Update { get; init; }

    public bool HasProfileKey { get; init; }

    public bool CanUpdateProfile { get; init; }

    public bool HasDeviceToken { get; init; }

    public bool CanImportInstallKey { get; init; }

    public DeviceStatus? Device { get; init; }

    /// <summary>
    /// Unlike the other capability flags, this defaults to true, so an initializer that omits it
    /// allows diagnostics.
    /// </summary>
    public bool CanSendDiagnostics { get; init; } = true;
}
