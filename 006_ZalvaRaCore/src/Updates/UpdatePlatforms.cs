namespace ZalvaRa.Core.Updates;

/// <summary>
/// The platform identifiers a manifest may carry.
/// </summary>
/// <remarks>
/// This is a closed set on purpose: a tampered manifest naming a new platform would otherwise
/// select the wrong package for the machine.
/// </remarks>
public static class UpdatePlatforms
{
    /// <summary>The Windows client.</summary>
    public const string Windows = "windows";

    /// <summary>The Linux client.</summary>
    public const string Linux = "linux";

    /// <summary>The Linux agent.</summary>
    public const string LinuxAgent = "linux-agent";

    public static IReadOnlyList<string> All { get; } = [Windows, Linux, LinuxAgent];

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Windows" is not known; null is refused rather
    /// than thrown.
    /// </summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);
}
