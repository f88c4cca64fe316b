using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using ZalvaRa.Packager.Services;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.ViewModels;
using ZalvaRa.Packager.Views;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Wpf.Services;
using ZalvaRa.Wpf.Theming;
using ZalvaRa.Core.InstallKeys;
using WpfClipboardService = ZalvaRa.Wpf.Services.WpfClipboardService;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ZalvaRa.Packager;

/// <summary>
/// Composes the administration program from the branding compiled into the build: input is never
/// accepted over the command line, because a secret typed there would last the life of the process.
/// </summary>
public sealed partial class App : Application, IDisposable
{
    private IHost? _host;
    private ILogger? _logger;
    private SingleInstance? _instance;

    public void Dispose()
    {
        // A secret still waiting on the clipboard is removed before anything else, even if the
        // authority round trip below waits out its timeout: copied material should not survive
        // the window it was meant to be pasted into.
        (_host?.Services.GetService<IClipboardService>() as WpfClipboardService)?.ClearPendingSecret();

        // The credential is put away before the rest of the service tree goes, while its own
        // configurator is still alive to make the call.
        if (_host?.Services.GetService<PackagerShellViewModel>() is { } shell)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));

            try
            {
                // The sign-out token gives up after three seconds and the wait after four, so a
                // stalled authority call delays closing by at most four seconds; the extra second
                // lets a cancellation that is honoured finish on its own.
                Task.Run(() => shell.Session.SignOutAsync(timeout.Token), timeout.Token)
                    .Wait(TimeSpan.FromSeconds(4));
            }
            catch (AggregateException)
            {
            }

            // Disposed even when sign-out did not finish, so the session never outlives the host
            // that built it.
            shell.Session.Dispose();
        }

        // The host goes before the single-instance handle, so a second copy cannot start while
        // this one still holds its services and files.
        _host?.Dispose();
        // Cleared so a second call, from OnExit after an explicit dispose, finds nothing left to
        // release.
        _host = null;

        _instance?.Dispose();
        _instance = null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var vendor = VendorProfile.FromAssembly(typeof(App).Assembly);
        // Null means another copy for this vendor's data folder already holds the name; two copies
        // would share the same logs and enrollment files.
        _instance = SingleInstance.TryAcquire(SingleInstance.NameFor(vendor.DataFolderName));

        if (_instance is null)
        {
            MessageBox.Show(PackagerStrings.App_AlreadyRunningMessage, PackagerStrings.App_AlreadyRunningTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown only queues the exit, so the return below is still needed to stop the rest
            // of the start from running.
            Shutdown();

            return;
        }

        var paths = PackagerPaths.ForCurrentUser(vendor.DataFolderName);

        // A log that is never created tells its reader nothing; the folder is made first, and a
        // folder that cannot be written to stops the start instead of failing once a line is due.
        try
        {
            Directory.CreateDirectory(paths.Root);
            Directory.CreateDirectory(paths.Logs);

            // The edition check inside BuildHost throws InvalidOperationException when the shell is
            // first resolved, which is why the shell is resolved here and that type is caught below
            // alongside the file errors.
            _host = BuildHost(vendor, paths);
            _host.Services.GetRequiredService<PackagerShellViewModel>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _host?.Dispose();
            _host = null;
            MessageBox.Show(PackagerText.Format("App_FatalMessage", paths.Logs),
                PackagerStrings.App_FatalTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 separates a failed start from the normal exit of a second copy above.
            Shutdown(1);

            return;
        }

        _logger = _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<App>();

        // A failure raised on the interface thread otherwise leaves a window that stops answering,
        // which reads as a hang; it is written down and shown, not allowed to disappear.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        var shell = _host.Services.GetRequiredService<PackagerShellViewModel>();
        var window = new ShellWindow(shell, _host.Services.GetRequiredService<IThemeService>());

        MainWindow = window;
        // The window is shown before Start, so anything Start reports has an owner window for its
        // dialogs.
        window.Show();
        shell.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Dispose();

        base.OnExit(e);
    }

    private IHost BuildHost(VendorProfile vendor, PackagerPaths paths)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());

        // Log files roll daily or at 10 MiB (10 × 1024 × 1024 = 10,485,760 bytes), and only the
        // newest 14 are kept. Timestamps use the invariant culture, so every machine writes them
        // the same way.
        builder.Services.AddSerilog((_, configuration) => configuration.MinimumLevel.Information()
            .WriteTo.File(Path.Combine(paths.Logs, "packager-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14, fileSizeLimitBytes: 10 * 1024 * 1024, rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture));

        builder.Services.AddSingleton(vendor);
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(TimeProvider.System);
        // Captures the dispatcher of the thread running OnStartup, which is the interface thread,
        // so work marshalled through it lands there.
        builder.Services.AddSingleton<IUiDispatcher>(new WpfDispatcher(Dispatcher));
        builder.Services.AddSingleton<IClipboardService>(provider => new WpfClipboardService(
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<IUiDispatcher>()));

        // Dialog owners are resolved on each use through a delegate, because MainWindow is still
        // unset when the host is built.
        builder.Services.AddSingleton<IDialogService>(new WpfDialogService(() => MainWindow));
        builder.Services.AddSingleton<IPackagerDialogs>(new WpfPackagerDialogs(() => MainWindow));

        // The administration program's accent follows the vendor branding.
        builder.Services.AddSingleton(new PackagerThemeService(this, FluentAccent.FromConfiguration(vendor.AccentColor)));
        // Both registrations resolve to one theme instance instead of each building its own.
        builder.Services.AddSingleton<IThemeService>(provider => provider.GetRequiredService<PackagerThemeService>());

        builder.Services.AddSingleton(provider => new PackagerEnvironment
        {
            Dialogs = provider.GetRequiredService<IPackagerDialogs>(),
            Confirmations = provider.GetRequiredService<IDialogService>(),
            Clipboard = provider.GetRequiredService<IClipboardService>(),
            Dispatcher = provider.GetRequiredService<IUiDispatcher>(),
            Settings = new JsonSettingsStore(paths.Settings),
            Time = provider.GetRequiredService<TimeProvider>(),
            Loggers = provider.GetRequiredService<ILoggerFactory>(),
            ProductName = vendor.ProductName,

            // Baked into this build, exactly like the vendor name above.
            Edition = EnrollmentCode.Edition(Metadata("ZalvaRa.EditionId")
                ?? throw new InvalidOperationException("The build has no edition identifier.")),
            Http = new ConfiguratorHttpFactory(typeof(App).Assembly,
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<ConfiguratorHttpFactory>()),

            // Everything bound to this user of this machine; no file copied between them can reach it.
            Enrollments = new DpapiEnrollmentStore(paths.Enrollment),
            Certificates = new CngEnrollmentCertificate(paths.Enrollment, vendor.DataFolderName),
            LockState = new DpapiLockStateStore(paths.Enrollment),
            PendingActivation = new DpapiPendingActivationStore(paths.Root, provider.GetRequiredService<TimeProvider>()),

            // Files that earlier versions left here are only ever removed, never read.
            LegacyData = new LegacyOfflineData(paths.Root,
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<LegacyOfflineData>()),

            HelpUrl = HelpUrl(),
        });

        // A singleton, so Dispose reaches the same session the window was bound to.
        builder.Services.AddSingleton(provider => new PackagerShellViewModel(provider.GetRequiredService<PackagerEnvironment>()));

        return builder.Build();
    }

    /// <summary>
    /// A failure that leaves the process too damaged for a handler to answer it.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException
        or InsufficientExecutionStackException or AccessViolationException or SEHException
        or BadImageFormatException or TypeInitializationException;

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (_logger is not null)
        {
            // Only the exception type is logged, never its message, which could carry entered
            // material.
            AppLog.UnhandledException(_logger, e.Exception.GetType().Name);
        }

        // For a fatal exception Handled is left false, so the dispatcher lets the process end.
        if (IsFatal(e.Exception))
        {
            // Left unhandled, the dispatcher stops on a failure that has already damaged the
            // process.
            return;
        }

        e.Handled = true;

        // The path is recomputed here instead of read from the host, so the message can still be
        // built even if the host is unusable.
        var folder = PackagerPaths.ForCurrentUser(VendorProfile.FromAssembly(typeof(App).Assembly).DataFolderName).Logs;

        MessageBox.Show(MainWindow, PackagerText.Format("App_UnexpectedMessage", folder),
            PackagerStrings.App_UnexpectedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (_logger is not null)
        {
            // This event cannot keep the process alive; all it can do is record what happened
            // before the process ends.
            AppLog.UnhandledException(_logger, e.ExceptionObject.GetType().Name);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        if (_logger is not null)
        {
            // The aggregate wrapper is peeled off, so the log names the task's own failure.
            AppLog.UnhandledException(_logger, e.Exception.InnerException?.GetType().Name ?? e.Exception.GetType().Name);
        }
    }

    /// <summary>
    /// Only an absolute https address is accepted; anything else, or a missing entry, leaves the
    /// help link unset.
    /// </summary>
    private static Uri? HelpUrl() => Uri.TryCreate(Metadata("ZalvaRa.SupportUrl"), UriKind.Absolute, out var url)
        && url.Scheme == Uri.UriSchemeHttps ? url : null;

    /// <summary>
    /// The first entry wins when a key is repeated; a missing key gives null.
    /// </summary>
    private static string? Metadata(string key) => typeof(App).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == key)?.Value;
}

internal static partial class AppLog
{
    [LoggerMessage(EventId = 2790, Level = LogLevel.Error, Message = "Unhandled exception of type {ExceptionType} in the user interface.")]
    public static partial void UnhandledException(ILogger logger, string exceptionType);

    [LoggerMessage(EventId = 2791, Level = LogLevel.Warning, Message = "Folder {Folder} of the offline versions could not be removed: {ExceptionType}.")]
    public static partial void LegacyFolderNotRemoved(ILogger logger, string folder, string exceptionType);
}
