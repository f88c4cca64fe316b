/*
 * Starts the WPF tray application and tears it down on exit. The constructor reads saved
 * preferences and pins the UI culture before any window exists. OnStartup refuses a privileged
 * token and takes the single-instance lock; a second instance forwards its connect request and
 * exits. The first instance builds the service host, wires the shell view model's tray events to
 * the main window and tray icon, and listens for activation and close requests. It then starts the
 * shell. Closing the window only hides it until Quit or session end sets _quitting, and OnExit
 * calls Dispose to release the parts in order.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using ZalvaRa.App.Services;
using ZalvaRa.App.Views;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Crypto;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Platform.Crypto;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Ipc.Client;
using Microsoft.Extensions.Hosting;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Presentation.ViewModels;
using ZalvaRa.Wpf.Services;

namespace ZalvaRa.App;

/// <summary>
/// Application entry point. It builds the host and shows the window.
/// </summary>
public sealed partial class App : Application, IDisposable
{
    /// <summary>
    /// Holds the single-instance lock for the process lifetime, and stays null in an instance that
    /// lost the race.
    /// </summary>
    private ZalvaRa.App.Services.SingleInstance? _instance;

    private IHost? _host;
    private MainWindow? _window;
    private TaskbarIcon? _tray;
    private TrayIconPresenter? _trayIconPresenter;
    private ApplicationCloseWatcher? _closeWatcher;
    /// <summary>
    /// Tells a real exit apart from closing to the tray; only Quit and SessionEnding set it.
    /// </summary>
    private bool _quitting;

    /// <summary>Saved before the host exists, because the theme is applied on start.</summary>
    private UserPreferences _preferences = UserPreferences.Default;

    public App()
    {
        // This runs before OnStartup, so the culture set here applies to every window and resource
        // lookup that follows.
        _preferences = ReadPreferences(VendorProfile.FromAssembly(typeof(App).Assembly));

        // Pins the interface to the saved language.
        var culture = LanguagePreferences.CultureOf(_preferences.Language);

        // When CultureOf gives null, the system UI culture stays in effect.
        if (culture is not null)
        {
            // Sets both the default for threads created later and the current UI thread.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
    }

    /// <summary>Releases the host's services, and the single-instance handle with it.</summary>
    public void Dispose()
    {
        // The close watcher and tray go first so neither can raise Quit or notifications while the
        // host below is being disposed.
        _closeWatcher?.Dispose();
        _closeWatcher = null;

        _tray?.Dispose();
        _tray = null;
        _trayIconPresenter?.Dispose();
        _trayIconPresenter = null;

        // Dispose is synchronous, so it blocks on the host's async disposal; a host that is not
        // IAsyncDisposable is only dropped.
        if (_host is IAsyncDisposable asyncHost)
        {
            asyncHost.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        _host = null;

        // The lock is released last, after everything that uses the pipe is gone.
        _instance?.Dispose();
        _instance = null;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A refused privileged token ends startup with exit code 1 before any lock, host or window
        // exists.
        if (PrivilegedToken.IsCurrentRefusedForApplication())
        {
            MessageBox.Show(
                Presentation.Resources.Strings.App_PrivilegedRefused,
                VendorProfile.FromAssembly(typeof(App).Assembly).ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            Shutdown(1);
            return;
        }

        var vendor = VendorProfile.FromAssembly(typeof(App).Assembly);
        var options = StartupOptions.Parse(e.Args);

        // TryAcquire gives null when another instance holds the lock; activate is false for
        // background starts.
        _instance = ZalvaRa.App.Services.SingleInstance.TryAcquire(vendor.PipeName, activate: !options.StartInBackground);

        if (_instance is null)
        {
            // The request goes to the instance that holds the lock.
            if (options.ConnectTunnelId is { } tunnelId)
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread, where
                // Shutdown must be called.
                await ConnectOnceAsync(vendor, tunnelId).ConfigureAwait(true);
            }

            Shutdown();
            return;
        }

        // See OnDispatcherUnhandledException: every UI-thread exception is marked handled, so it
        // does not end the process.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        _host = BuildHost(vendor);

        var shell = _host.Services.GetRequiredService<ShellViewModel>();

        shell.Tray.OpenRequested += (_, _) => ShowMainWindow();
        shell.Tray.QuitRequested += (_, _) => Quit();

        var theme = _host.Services.GetRequiredService<ThemeService>();

        shell.Settings.PreferencesChanged += (_, preferences) => theme.ApplyPreference(preferences.Theme);

        // The tray receives the preferences read in the constructor, not a fresh load from the
        // host's store.
        shell.Tray.Preferences = _preferences;

        _window = new MainWindow(shell, _host.Services.GetRequiredService<IThemeService>());
        // Unless quitting, the close is cancelled and the same window is hidden, so ShowMainWindow
        // can show it again later.
        _window.Closing += (_, args) =>
        {
            if (!_quitting)
            {
                args.Cancel = true;
                _window.Hide();
            }
        };

        MainWindow = _window;

        // All four events recompute the same flag, because any of them can change whether the
        // window is in front.
        _window.Activated += (_, _) => TrackWindowActivity(shell.Tray);
        _window.Deactivated += (_, _) => TrackWindowActivity(shell.Tray);
        _window.IsVisibleChanged += (_, _) => TrackWindowActivity(shell.Tray);
        _window.StateChanged += (_, _) => TrackWindowActivity(shell.Tray);

        // FindResource throws if no "TrayIcon" resource is defined.
        _tray = (TaskbarIcon)FindResource("TrayIcon");
        _tray.DataContext = shell.Tray;
        _trayIconPresenter = new TrayIconPresenter(_tray, shell.Tray, this);

        // The null-conditional covers notifications raised after Dispose has cleared _tray.
        shell.Tray.NotificationRequested += (_, notification) =>
            _tray?.ShowNotification(notification.Title, notification.Message,
                                    notification.IsWarning ? NotificationIcon.Warning : NotificationIcon.Info);

        shell.Tray.ConnectionNotificationRequested += (_, notification) =>
            _tray?.ShowNotification(notification.Title, notification.Message, BalloonOf(notification));

        ApplicationRestart.Register("--background");

        // Activation arrives from the single-instance listener, so the call is marshalled to the
        // UI thread before it touches the window.
        _instance.ListenForActivation(() =>
            Dispatcher.BeginInvoke(ShowMainWindow));

        if (!options.StartInBackground)
        {
            _window.Show();
        }

        // Setting _quitting lets the window close during logoff instead of being cancelled and
        // hidden.
        SessionEnding += (_, _) => _quitting = true;

        _closeWatcher = ApplicationCloseWatcher.Start(
            vendor.PipeName, () => Dispatcher.BeginInvoke(Quit));

        // The shell starts only after all handlers are wired, so no tray event raised during start
        // is lost; the command-line tunnel id goes with it.
        await shell.StartAsync(
            options.ConnectTunnelId,
            CancellationToken.None)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Sends one connect request over the application pipe, for the clicked-again
    /// instance. An IPC failure is ignored.
    /// </summary>
    private static async Task ConnectOnceAsync(VendorProfile vendor, string tunnelId)
    {
        // Only IpcClientException is swallowed; any other exception reaches the awaiting
        // OnStartup.
        try
        {
            await using var client = await IpcClient.ConnectAsync(
                new NamedPipeStreamFactory(vendor.PipeName, new ServicePipeServerVerifier(vendor.ServiceName)));

            await client.ConnectTunnelAsync(tunnelId, CancellationToken.None);
        }
        catch (IpcClientException)
        {
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Dispose();

        base.OnExit(e);
    }

    private IHost BuildHost(VendorProfile vendor)
    {
        // An empty builder adds no default configuration, logging or hosted services, only what is
        // registered below.
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        var services = builder.Services;

        services.AddSingleton(vendor);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IIpcStreamFactory>(new NamedPipeStreamFactory(
            vendor.PipeName, new ServicePipeServerVerifier(vendor.ServiceName)));
        services.AddSingleton<IpcServiceClient>();
        // IServiceClient resolves to the same IpcServiceClient singleton, so both names share one
        // connection object.
        services.AddSingleton<IServiceClient>(provider => provider.GetRequiredService<IpcServiceClient>());
        services.AddSingleton<IUiDispatcher>(new WpfDispatcher(Dispatcher));
        services.AddSingleton<IClipboardService>(provider => new WpfClipboardService(provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<IUiDispatcher>()));
        // The lambdas read _window when called, because the window is created after the host is
        // built.
        services.AddSingleton<IDialogService>(new WpfDialogService(() => _window));
        services.AddSingleton<IFilePicker>(new WpfFilePicker(() => _window));
        services.AddSingleton<IKeyPairGenerator, TunnelKeyPairGenerator>();

        // The saved theme is applied here, before the window exists, so the first
        // frame already shows the chosen theme instead of switching shortly after.
        var theme = new ThemeService(this, _preferences.Theme);

        services.AddSingleton(theme);
        services.AddSingleton<IThemeService>(provider => provider.GetRequiredService<ThemeService>());

        // This is the same per-user store that ReadPreferences loads from.
        services.AddSingleton<IUserPreferencesStore>(
            UserPreferencesStore.ForCurrentUser(vendor.DataFolderName));

        services.AddSingleton<ShellViewModel>(provider => new ShellViewModel(
            provider.GetRequiredService<IServiceClient>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<IClipboardService>(),
            provider.GetRequiredService<IDialogService>(),
            provider.GetRequiredService<IFilePicker>(),
            provider.GetRequiredService<IKeyPairGenerator>(),
            provider.GetRequiredService<IThemeService>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IUserPreferencesStore>(),
            vendor.ProductName,
            SupportOf(typeof(App).Assembly)));

        return builder.Build();
    }

    /// <summary>
    /// Reads the saved preferences before the host exists, so the theme is applied
    /// from the first frame.
    /// </summary>
    private static UserPreferences ReadPreferences(VendorProfile vendor)
    {
        // Blocks on the async load because it runs from the constructor; only the listed exception
        // types fall back to defaults, and any other exception propagates.
        try
        {
            return UserPreferencesStore
                .ForCurrentUser(vendor.DataFolderName)
                .LoadAsync()
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            return UserPreferences.Default;
        }
    }

    private static SupportContact SupportOf(Assembly assembly)
    {
        // If the key appears more than once, the last attribute wins; a missing or empty value
        // becomes null.
        static string? Of(Assembly assembly, string key) =>
            assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .OfType<AssemblyMetadataAttribute>()
                .LastOrDefault(attribute => attribute.Key == key)
                ?.Value is { Length: > 0 } value ? value : null;

        var url = Of(assembly, "ZalvaRa.SupportUrl");

        return new SupportContact(
            url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null,
            Of(assembly, "ZalvaRa.SupportEmail"),
            Of(assembly, "ZalvaRa.SupportPhone"),
            Of(assembly, "ZalvaRa.SupportPhoneTollFree"));
    }

    /// <summary>
    /// Error takes precedence over warning, and warning over info.
    /// </summary>
    private static NotificationIcon BalloonOf(Presentation.Notifications.ConnectionNotification notification) =>
        notification.IsError ? NotificationIcon.Error :
        notification.IsWarning ? NotificationIcon.Warning : NotificationIcon.Info;

    /// <summary>
    /// Keeps the tray's idea of whether this window is in front of the user current.
    /// </summary>
    private void TrackWindowActivity(TrayViewModel tray)
    {
        // True only when the window is visible, active and not minimized; a hidden or minimized
        // window counts as not in front.
        tray.IsMainWindowActive = _window is { IsVisible: true, IsActive: true } && _window.WindowState != WindowState.Minimized;
    }

    private void ShowMainWindow()
    {
        if (_window is null)
        {
            return;
        }

        _window.Show();

        // The window is restored from minimized before Activate, or it would stay in the taskbar.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    private void Quit()
    {
        // Must be set before Close so the Closing handler does not cancel it.
        _quitting = true;
        _window?.Close();
        Shutdown();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
    }
}
