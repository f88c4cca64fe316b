using System.Collections.Concurrent;
using Microsoft.Extensions.Time.Testing;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Service.Diagnostics;
using ZalvaRa.Service.Hosting;
using ZalvaRa.Stubs;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Presentation.Tests;

/// <summary>
/// The App as 011's App.cs composes it: a <see cref="ShellViewModel"/> on the real
/// <see cref="IpcServiceClient"/>, whose pipe is an in-memory stream to the service of the
/// <see cref="ServiceHarness"/>. The WPF and Windows seams (dispatcher, clipboard, dialogs, file
/// picker, theme, the native key generator) are doubled here; preferences are the real store, in
/// the harness's folder. The test and the posted work run on one thread, as on the App's UI thread.
/// </summary>
internal sealed class AppWorld : IIpcStreamFactory, IUiDispatcher, IClipboardService, IDialogService, IFilePicker,
    IThemeService, IAsyncDisposable
{
    public static readonly CancellationToken None = CancellationToken.None;

    private readonly SynchronizationContext _ui = SynchronizationContext.Current!;

    private AppWorld(ServiceHarness service)
    {
        Service = service;
        Preferences = new UserPreferencesStore(Path.Combine(service.Root, "User", "preferences.json"));
        Client = new IpcServiceClient(this);
        Shell = new ShellViewModel(Client, this, this, this, this, new CoreKeyPairGenerator(), this, Time, Preferences, "ZalvaRa");
    }

    public ServiceHarness Service { get; }
    public FakeTimeProvider Time { get; } = new(DateTimeOffset.UtcNow);
    public UserPreferencesStore Preferences { get; }
    public IpcServiceClient Client { get; }
    public ShellViewModel Shell { get; }

    /// <summary>While set, the pipe cannot be opened, as when the service is stopped.</summary>
    public bool ServiceDown { get; set; }

    public string? Clipboard { get; set; }
    public bool Answer { get; set; } = true;
    public List<ConfirmationRequest> Confirmations { get; } = [];
    public PickedFile? File { get; set; }

    /// <summary>
    /// Runs <paramref name="test"/> on a UI thread of its own, with the service's IPC server
    /// running and the App built but not started; <paramref name="configure"/> may replace the
    /// service's registrations.
    /// </summary>
    public static Task RunAsync(Func<AppWorld, Task> test, Action<IServiceCollection>? configure = null) => UiThread.RunAsync(async () =>
    {
        var service = ServiceHarness.Create(services =>
        {
            services.AddSingleton<IDiagnosticsSender>(s => new StandInDiagnosticsSender(s.GetRequiredService<ManagementApiStandIn>()));
            configure?.Invoke(services);
        });
        await service.StartAsync<IpcHostedService>();
        await using var world = new AppWorld(service);
        await test(world);
    });

    /// <summary>A tunnel stored through another client of the service, as the CLI would.</summary>
    public async Task<TunnelDetails> AddTunnelAsync(string displayName = "Office")
        => await (await Service.ConnectAsync()).ImportTunnelAsync(
            new ImportTunnelRequest { DisplayName = displayName, ConfText = Conf() }, None);

    /// <summary>Lets the UI thread run until <paramref name="condition"/> holds; fails after ten seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!condition())
        {
            await Task.Delay(10, timeout.Token);
        }
    }

    public Task<Stream> ConnectAsync(CancellationToken cancellationToken)
        => ServiceDown
            ? throw IpcClientException.FromClientCode(IpcClientErrorCodes.ServiceUnavailable)
            : Service.Server.ConnectAsync(cancellationToken);

    public void Post(Action action) => _ui.Post(_ => action(), null);

    public Task SetTextAsync(string text, bool sensitive, CancellationToken cancellationToken)
    {
        Clipboard = text;
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync(CancellationToken cancellationToken) => Task.FromResult(Clipboard);

    public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken)
    {
        Confirmations.Add(request);
        return Task.FromResult(Answer);
    }

    /// <summary>Recorded as the dialog service shows it: a confirmation without a cancel button.</summary>
    public Task<bool> AcknowledgeAsync(string title, string message, string okText, CancellationToken cancellationToken)
        => ConfirmAsync(new ConfirmationRequest(title, message, okText, string.Empty), cancellationToken);

    public Task<PickedFile?> PickConfigurationFileAsync(CancellationToken cancellationToken) => Task.FromResult(File);

    public event EventHandler? ThemeChanged { add { } remove { } }
    public bool IsDarkTheme => false;
    public bool IsTaskbarDark => false;

    public async ValueTask DisposeAsync()
    {
        Shell.Dispose();
        // The service goes first: its pushes stop and the App's pipe ends before the App's client
        // is let go.
        await Service.DisposeAsync();
        await Client.DisposeAsync();
    }
}

/// <summary>A UI thread: one thread running the posted work in order, as WPF's dispatcher does.</summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        // Work posted once the test is over is dropped with the thread.
        try
        {
            _queue.Add((d, state));
        }
        catch (InvalidOperationException)
        {
        }
    }

    public static Task RunAsync(Func<Task> body)
    {
        var context = new UiThread();
        var done = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(context);
            context.Post(async _ =>
            {
                try
                {
                    await body();
                    done.SetResult();
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
                finally
                {
                    context._queue.CompleteAdding();
                }
            }, null);
            foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        });
        thread.Start();
        return done.Task;
    }
}
