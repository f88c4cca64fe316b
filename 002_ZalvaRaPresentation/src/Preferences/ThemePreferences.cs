namespace ZalvaRa.Presentation.Preferences;

/// <summary>
/// The app's theme choice. Follows Windows by default, because the corporate user's machine is
/// usually set up deliberately; forcing a theme is a personal preference, kept in user settings
/// so it never fights the machine's own.
/// </summary>
public static class ThemePreferences
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";

    public static IReadOnlyList<string> All { get; } = [System, Light, Dark];

    /// <summary>
    /// Ordinal and case-sensitive, so "Dark" is not a known value.
    /// </summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);

    /// <summary>Whether the choice should show dark, against what Windows is showing now.</summary>
    public static bool IsDark(string? value, bool isSystemDark) => value switch
    {
        Dark => true,
        Light => false,
        _ => isSystemDark
    };
}
