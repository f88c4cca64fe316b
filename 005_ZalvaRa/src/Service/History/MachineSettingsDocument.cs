using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Service.History;

/// <summary>The preferences as written in the history file.</summary>
/// <param name="Version">Format version: an unsupported version is discarded.</param>
/// <param name="AutoConnect">
/// Whether the VPN is opened at the logon. Only ever copied from what the caller asked: an
/// automatic recording never changes it.
/// </param>
/// <param name="LastTunnelId">
/// The identifier of the last connection opened, the one that should be reopened when
/// <see cref="AutoConnect"/> is on.
/// </param>
/// <param name="LastTunnelName">The name of the last connection opened, for the detail view of a locked setting.</param>
public sealed record MachineSettingsDocument
{
    /// <summary>Format version of the file: a change makes the old files illegible.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// A file read with any other value fails IsValid, so ReadAsync resets it to the empty document
    /// rather than migrating it.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    public bool AutoConnect { get; init; }

    /// <summary>
    /// Must pass TunnelName.IsValid when present, or the whole file is reset on the next read.
    /// </summary>
    public string? LastTunnelId { get; init; }

    /// <summary>
    /// Longer than 256 characters makes the document invalid, and the file is reset on read.
    /// </summary>
    public string? LastTunnelName { get; init; }
}
