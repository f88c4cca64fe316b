namespace ZalvaRa.Ipc.Messages;

/// <summary>
/// Machine-level daemon settings. Each <c>*Locked</c> flag is <c>true</c> when the machine
/// configuration pins the paired value.
/// </summary>
public sealed record MachineSettings
{
    /// <summary>Whether the daemon connects automatically after boot.</summary>
    public bool AutoConnect { get; init; }

    /// <summary>True if the machine configuration pins <see cref="AutoConnect"/>; the user can't change it.</summary>
    public bool AutoConnectLocked { get; init; }

    /// <summary>Whether the service starts with Windows.</summary>
    public bool StartWithWindows { get; init; }

    /// <summary>True if the machine configuration pins <see cref="StartWithWindows"/>.</summary>
    public bool StartWithWindowsLocked { get; init; }

    /// <summary>Persisted id of the tunnel to auto-connect (or last connected). <c>null</c> = none saved.</summary>
    public string? LastTunnelId { get; init; }

    /// <summary>Persisted display name of the auto-connect / last-connected tunnel. <c>null</c> = none saved.</summary>
    public string? LastTunnelName { get; init; }

    /// <summary>True if the caller is authorized to change machine settings.</summary>
    public bool CanChange { get; init; }
}
