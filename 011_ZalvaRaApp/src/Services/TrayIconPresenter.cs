using System.ComponentModel;
using System.Windows;
using H.NotifyIcon;
using ZalvaRa.Presentation.ViewModels;
using ZalvaRa.Wpf.Theming;

namespace ZalvaRa.App.Services;

/// <summary>
/// Draws the tray icon for the tray's state token and the taskbar theme, again on each change. The
/// tooltip and the menu are bound in App.xaml.
/// </summary>
internal sealed class TrayIconPresenter : IDisposable
{
    private readonly TaskbarIcon _icon;
    private readonly TrayViewModel _tray;
    private readonly Application _application;
    private System.Drawing.Icon? _image;

    public TrayIconPresenter(TaskbarIcon icon, TrayViewModel tray, Application application)
    {
        ArgumentNullException.ThrowIfNull(icon);
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(application);
        _icon = icon;
        _tray = tray;
        _application = application;
        Render();
        // An icon declared in resources is only put in the notification area when forced; the
        // efficiency mode would hide the app while it runs, so it stays off.
        _icon.ForceCreate(false);
        _tray.PropertyChanged += OnTrayPropertyChanged;
    }

    public void Dispose()
    {
        _tray.PropertyChanged -= OnTrayPropertyChanged;
        _image?.Dispose();
        _image = null;
    }

    private void OnTrayPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TrayViewModel.IconToken) or nameof(TrayViewModel.IsTaskbarDark))
        {
            Render();
        }
    }

    private void Render()
    {
        var previous = _image;
        _image = PowerTrayIcon.CreateIcon(_application.Resources, _tray.IconToken, _tray.IsTaskbarDark, TrayIconMetrics.CurrentSize());
        _icon.Icon = _image;
        previous?.Dispose();
    }
}
