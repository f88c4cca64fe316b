using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Wpf.Theming;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// Follows the Windows light or dark choice for apps (and for the taskbar), and keeps the accent
/// tokens of <see cref="FluentAccent"/> in the application's resources for the variant in use.
/// </summary>
internal sealed class PackagerThemeService : IThemeService, IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly Application _application;
    private readonly Color _accent;
    private readonly ResourceDictionary _tokens = new();

    public PackagerThemeService(Application application, Color accent)
    {
        _application = application;
        _accent = accent;
        _application.Resources.MergedDictionaries.Add(_tokens);
        Refresh();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public event EventHandler? ThemeChanged;

    public bool IsDarkTheme { get; private set; }

    public bool IsTaskbarDark { get; private set; }

    public void Dispose() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    /// <summary>A value of 0 means dark; a missing one, as on older Windows, means light.</summary>
    private static bool IsDark(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue(name) is int light && light == 0;
    }

    private void Refresh()
    {
        IsDarkTheme = IsDark("AppsUseLightTheme");
        IsTaskbarDark = IsDark("SystemUsesLightTheme");
        FluentAccent.Apply(_tokens, _accent, IsDarkTheme);
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The light or dark choice arrives as a General change; SystemEvents raises it on its own
        // thread, so the resources are changed on the interface thread.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        _application.Dispatcher.BeginInvoke(() =>
        {
            var wasDark = IsDarkTheme;
            Refresh();
            if (wasDark != IsDarkTheme)
            {
                ThemeChanged?.Invoke(this, EventArgs.Empty);
            }
        });
    }
}
