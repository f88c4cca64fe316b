using Microsoft.Extensions.Time.Testing;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.ViewModels;

namespace ZalvaRa.Presentation.Tests;

/// <summary>
/// The App as 011's App.cs composes it: a <see cref="ShellViewModel"/> on the real
/// <see cref="IpcServiceClient"/>, whose pipe is an in-memory stream to the service. The WPF and
/// Windows seams (dispatcher, clipboard, dialogs, file picker, theme, the native key generator)
/// are doubled here; preferences are the real store, in a folder of the test's own.
/// </summary>
internal sealed class AppWorld : IIpcStreamFactory, IUiDispatcher, IClipboardService, IDialogService, IFilePicker,
    IKeyPairGenerator, IThemeService, IAsyncDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zalvara-app-").FullName;
    private readonly Func<CancellationToken, Task<Stream>> _connect;

    public AppWorld(Func<CancellationToken, Task<Stream>> connect)
    {
        _connect = connect;
        Preferences = new UserPreferencesStore(Path.Combine(_folder, "preferences.json"));
        Client = new IpcServiceClient(this);
        Shell = new ShellViewModel(Client, this, this, this, this, this, this, Time, Preferences, "ZalvaRa");
    }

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

    public Task<Stream> ConnectAsync(CancellationToken cancellationToken)
        => ServiceDown
            ? throw IpcClientException.FromClientCode(IpcClientErrorCodes.ServiceUnavailable)
            : _connect(cancellationToken);

    public void Post(Action action) => action();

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

    public Task<bool> AcknowledgeAsync(string title, string message, string okText, CancellationToken cancellationToken)
        => Task.FromResult(Answer);

    public Task<PickedFile?> PickConfigurationFileAsync(CancellationToken cancellationToken) => Task.FromResult(File);

    public TunnelKeyPair Generate() => Curve25519KeyGenerator.Generate();

    public TunnelKey DerivePublicKey(TunnelKey privateKey) => Curve25519KeyGenerator.DerivePublicKey(privateKey);

    public event EventHandler? ThemeChanged { add { } remove { } }
    public bool IsDarkTheme => false;
    public bool IsTaskbarDark => false;

    public async ValueTask DisposeAsync()
    {
        Shell.Dispose();
        await Client.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }
}
