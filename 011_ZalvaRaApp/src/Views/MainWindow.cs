using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.ViewModels;

namespace ZalvaRa.App.Views;

/// <summary>
/// The main window: the sidebar, the update banner, the service's error and the page of
/// <see cref="ShellViewModel.CurrentPage"/>. Layout is in MainWindow.xaml.
/// </summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>DWM attribute id for the immersive dark title bar.</summary>
    private const int DwmUseImmersiveDarkMode = 20;

    private readonly IThemeService _theme;

    public MainWindow(ShellViewModel shell, IThemeService theme)
    {
        InitializeComponent();

        _theme = theme;
        DataContext = shell;
        // The native handle exists only from SourceInitialized on.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        _theme.ThemeChanged += OnThemeChanged;
        Closed += (_, _) => _theme.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>The title bar follows the app theme.</summary>
    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTitleBarTheme();

    private void ApplyTitleBarTheme()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == nint.Zero)
        {
            return;
        }

        // DWM reads the value as a 4-byte int, 1 for dark and 0 for light.
        var value = _theme.IsDarkTheme ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
    }

    private static partial class NativeMethods
    {
        [LibraryImport("dwmapi.dll")]
        public static partial int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    }
}
