namespace ZalvaRa.Presentation.Preferences;

/// <summary>
/// The personal settings kept on this computer for the current user: the app's language and
/// theme and which connection notices are shown. The machine settings are the service's.
/// </summary>
public sealed record UserPreferences
{
    /// <summary>Follows Windows for language and theme, with every notice on.</summary>
    public static UserPreferences Default { get; } = new();

    /// <summary>One of <see cref="LanguagePreferences.All"/>.</summary>
    public string Language { get; init; } = LanguagePreferences.System;

    /// <summary>One of <see cref="ThemePreferences.All"/>.</summary>
    public string Theme { get; init; } = ThemePreferences.System;

    public bool NotifyConnection { get; init; } = true;

    public bool NotifyConnectionLoss { get; init; } = true;

    public bool NotifyErrors { get; init; } = true;
}
