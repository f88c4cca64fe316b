using System.Windows;
using Microsoft.Win32;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Wpf.Theming;

namespace ZalvaRa.App.Services;

/// <summary>
/// Applies the chosen theme to the application's resources: the light or dark dictionary, then the
/// accent tokens derived from the vendor's accent colour. "system" follows the Windows app theme,
/// and the taskbar theme is tracked apart for the tray icon; both are read again when Windows
/// switches.
/// </summary>
internal sealed class ThemeService : IThemeService
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly Application _application;
    private readonly System.Windows.Media.Color _accent;
    private string _preference;
    private ResourceDictionary? _theme;
    private ResourceDictionary? _tokens;

    public ThemeService(Application application, string preference)
    {
        ArgumentNullException.ThrowIfNull(application);
        _application = application;
        _accent = FluentAccent.FromConfiguration(VendorProfile.FromAssembly(typeof(ThemeService).Assembly).AccentColor);
        _preference = preference;
        Apply();

        // A switch of the Windows theme is reported as a general preference change.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                _application.Dispatcher.BeginInvoke(Apply);
            }
        };
    }

    public event EventHandler? ThemeChanged;

    public bool IsDarkTheme { get; private set; }

    public bool IsTaskbarDark { get; private set; }

    /// <summary>Applies a new choice of <see cref="ThemePreferences"/>.</summary>
    public void ApplyPreference(string preference)
    {
        _preference = preference;
        Apply();
    }

    private void Apply()
    {
        IsDarkTheme = ThemePreferences.IsDark(_preference, IsDark("AppsUseLightTheme"));
        IsTaskbarDark = IsDark("SystemUsesLightTheme");

        var resources = _application.Resources.MergedDictionaries;
        if (_theme is not null)
        {
            resources.Remove(_theme);
        }

        if (_tokens is not null)
        {
            resources.Remove(_tokens);
        }

        _theme = new ResourceDictionary
        {
            Source = new Uri($"/ZalvaRa.App;component/src/Themes/{(IsDarkTheme ? "Dark" : "Light")}.xaml", UriKind.Relative),
        };
        _tokens = new ResourceDictionary();
        FluentAccent.Apply(_tokens, _accent, IsDarkTheme);
        resources.Add(_theme);
        resources.Add(_tokens);

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Windows writes 0 for dark; a missing value (older Windows) means light.</summary>
    private static bool IsDark(string value) => Registry.GetValue(PersonalizeKey, value, 1) is 0;
}
