using System.Globalization;

namespace ZalvaRa.Presentation.Preferences;

/// <summary>
/// The app's own language choice. Follows Windows by default; an explicit choice makes the whole
/// app use that language, which is what a bilingual household expects.
/// </summary>
public static class LanguagePreferences
{
    public const string System = "system";
    public const string French = "fr-CA";
    public const string English = "en";

    public static IReadOnlyList<string> All { get; } = [System, French, English];

    /// <summary>
    /// Ordinal and case-sensitive: "FR-CA" or "En" are not known values.
    /// </summary>
    public static bool IsKnown(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);

    /// <summary>The culture a choice applies, or null to follow Windows.</summary>
    public static CultureInfo? CultureOf(string? value) => value switch
    {
        French => CultureInfo.GetCultureInfo(French),
        English => CultureInfo.GetCultureInfo(English),
        _ => null
    };
}
