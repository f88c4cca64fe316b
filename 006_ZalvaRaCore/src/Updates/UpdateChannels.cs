namespace ZalvaRa.Core.Updates;

/// <summary>
/// The release lines a manifest may be published on, a closed set like <see cref="UpdatePlatforms"/>.
/// </summary>
public static class UpdateChannels
{
    public const string Stable = "stable";

    public const string Beta = "beta";

    public static IReadOnlyList<string> All { get; } = [Stable, Beta];

    /// <summary>Ordinal and case-sensitive; null is refused rather than thrown.</summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);
}
