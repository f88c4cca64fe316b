namespace ZalvaRa.Core.Policy;

/// <summary>
/// How the uninstaller's "also delete the tunnels" choice is resolved.
/// </summary>
/// <remarks>
/// One rule the cmdlet and the dialog both apply, so the two can't disagree.
/// Absent defaults to <c>false</c> forced.
/// </remarks>
public static class UninstallTunnelsRule
{
    /// <summary>What an absent policy value resolves to.</summary>
    public static InstallOption SilentPolicy { get; } = new(false, true);

    /// <summary>The policy value, or <see cref="SilentPolicy"/> when absent.</summary>
    public static InstallOption Effective(InstallOption? option)
        => option ?? SilentPolicy;

    /// <summary>
    /// Whether the person may choose. Any forced value closes the checkbox.
    /// </summary>
    public static bool AllowsTheChoice(InstallOption? option)
        => !Effective(option).Forced;
}
