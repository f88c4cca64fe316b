/*
 * Hosts the Packager shell, with the shell view model as its DataContext. Ctrl+F anywhere in the
 * window focuses and selects the search box while it is visible. In that box, Enter runs the
 * search command and Escape clears non-empty text. The title bar is set dark or light through
 * DwmSetWindowAttribute once the native window exists, and again on each theme change. The theme
 * subscription is removed when the window closes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ZalvaRa.Packaging.ViewModels;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The Packager shell window.
/// </summary>
internal sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Passed as the attribute id to DwmSetWindowAttribute, with an int value of 1 for dark or 0
    /// for light.
    /// </summary>
    private const int DwmUseImmersiveDarkMode = 20;

    private readonly PackagerShellViewModel _shell;
    private readonly IThemeService _theme;

    public ShellWindow(PackagerShellViewModel shell, IThemeService theme)
    {
        InitializeComponent();

        _shell = shell;
        _theme = theme;

        DataContext = shell;
        // SourceInitialized is the first point where the native handle exists. A call made earlier
        // would stop at the zero-handle check.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        _theme.ThemeChanged += OnThemeChanged;
        // Unsubscribing on close stops a closed window from receiving theme events, and keeps it
        // from staying reachable through the service's handler list.
        Closed += (_, _) => _theme.ThemeChanged -= OnThemeChanged;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnPreviewKeyDown(e);
        // Handled in the window's preview pass, so the shortcut works wherever focus is, as long
        // as the search box is visible.
        if (e.Key == Key.F
            && Keyboard.Modifiers == ModifierKeys.Control
            && SearchBox.IsVisible)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The title bar follows the app theme.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTitleBarTheme();

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            _shell.SearchCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            _shell.SearchText = string.Empty;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Asks DWM for a dark or light title bar to match the theme.
    /// </summary>
    private void ApplyTitleBarTheme()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized the handle is zero, and there is no native window to style yet.
        if (handle == nint.Zero)
        {
            return;
        }

        var value = _theme.IsDarkTheme ? 1 : 0;
        // The size argument is the four bytes of the int passed by reference. The call's return
        // value is not checked.
        NativeMethods.DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
    }

    private static partial class NativeMethods
    {
        [LibraryImport("dwmapi.dll")]
        public static partial int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    }
}
