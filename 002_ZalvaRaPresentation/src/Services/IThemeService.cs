namespace ZalvaRa.Presentation.Services;

/// <summary>Exposes the effective theme for use in code (e.g. tray icon selection).</summary>
public interface IThemeService
{
    /// <summary>Signals that the effective theme changed, from explicit change or system switching.</summary>
    event EventHandler? ThemeChanged;

    /// <summary>Returns <see langword="true" /> for dark theme, <see langword="false" /> for light theme.</summary>
    bool IsDarkTheme { get; }

    /// <summary>
    /// Returns <see langword="true" /> when the tray icon should use dark glyphs,
    /// <see langword="false" /> for light glyphs.
    ///
    /// Tracks the Windows taskbar theme, which is independent of the application theme.
    /// Defaults to <see langword="false" /> until the taskbar theme has been read.
    /// </summary>
    bool IsTaskbarDark { get; }
}
