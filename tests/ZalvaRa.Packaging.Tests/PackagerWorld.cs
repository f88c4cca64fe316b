/*
 * A single test double implements every host service the Packager shell asks for, so settings,
 * enrolment blobs, the certificate, the lock failure count, the clipboard and recorded
 * confirmations all live on one object. NewShell builds a fresh PackagerShellViewModel over that
 * object, so a later shell sees whatever an earlier one saved. The constructor registers the
 * edition, tenant and profile on the server before any shell starts. EnrolAsync drives a shell
 * through code entry, PIN confirmation, lock setup and sign-in, using SettleAsync to wait on
 * commands the view models started themselves. Every HTTP client passes through a handler that
 * throws while NetworkDown is set.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Packaging.ViewModels;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Stubs;

namespace ZalvaRa.Packaging.Tests;

/// <summary>
/// The Packager as 001's App composes it, on the management API stand-in. The Windows seams (the
/// DPAPI stores, the CNG certificate, the WPF dialogs and clipboard) are doubled here over their 010
/// interfaces; their state outlives a shell, so a second shell is the program started again.
/// </summary>
internal sealed class PackagerWorld : IPackagerDialogs, IDialogService, IClipboardService, IUiDispatcher, IPackagerSettingsStore,
    IConfiguratorHttpFactory, IEnrollmentStore, IEnrollmentCertificateStore, ILockStateStore, ILegacyDataPurger, IDisposable
{
    /// <summary>
    /// Defaults used by EnrolAsync and Lock; tests compare against them.
    /// </summary>
    public const string Tenant = "acme";
    public const string Account = "ops@acme.test";
    public const string LockPassword = "a long local password";
    public const string LockPin = "246810";

    /// <summary>
    /// Starts as a default PackagerSettings; Save replaces the reference and Load hands back the
    /// same object.
    /// </summary>
    private PackagerSettings _settings = new();
    /// <summary>
    /// Set by Create(string) and cleared by Delete, which drops the reference without disposing it;
    /// only the certificate held at Dispose is disposed.
    /// </summary>
    private X509Certificate2? _certificate;

    public PackagerWorld()
    {
        // The server gets the same Edition every shell is given, and the tenant and profile that
        // codes issued for Tenant resolve against.
        Api.Edition = Edition;
        Api.AddTenant(Tenant, "Acme");
        Api.AddProfile(Tenant, "Standard", 100, 999);
    }

    public static string Edition { get; } = EnrollmentCode.Edition("ZalvaRa.Tests");

    public ManagementApiStandIn Server { get; } = new();
    public ConfiguratorApi Api => Server.Configurator;
    /// <summary>
    /// Starts at the real clock when the world is built and moves only when a test advances it.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// Read on every request by the Network handler, so toggling it mid-test affects later calls at
    /// once.
    /// </summary>
    public bool NetworkDown { get; set; }
    public List<ConfirmationRequest> Confirmations { get; } = [];
    public string? Clipboard { get; private set; }
    public byte[]? Current { get; private set; }
    public byte[]? Pending { get; private set; }
    public int? Failures { get; private set; }
    public X509Certificate2? Certificate => _certificate;

    /// <summary>What the operator does in the directory picker; true when a user is chosen.</summary>
    public Func<DirectoryPickerViewModel, Task<bool>>? Picking { get; set; }

    /// <summary>
    /// Each call makes a new shell over the same stores; nothing ever awaits a pending activation.
    /// </summary>
    public PackagerShellViewModel NewShell() => new(new PackagerEnvironment
    {
        Dialogs = this, Confirmations = this, Clipboard = this, Dispatcher = this, Settings = this, Time = Time,
        Loggers = NullLoggerFactory.Instance, ProductName = "ZalvaRa", Edition = Edition, Http = this, Enrollments = this,
        Certificates = this, LockState = this, PendingActivation = NoPendingActivation.Instance, LegacyData = this,
    });

    /// <summary>Enrols with a code the server issues for <paramref name="account"/>, locks the configuration and signs in.</summary>
    public async Task<PackagerShellViewModel> EnrolAsync(string account = Account, string role = "VpnTenantAdmin",
        LocalLockMode mode = LocalLockMode.Password, string? password = null)
    {
        var shell = NewShell();
        shell.Start();
        var enrolment = shell.Connection.Enrollment;
        // Start must run before this, since the enrolment view model is read from the started
        // shell's connection.
        enrolment.Code.Set(Api.IssueCode(account, account, Tenant, role));
        await enrolment.ContinueCommand.ExecuteAsync(null);
        // The PIN comes from the newest mailbox entry, the one the Continue step just caused.
        enrolment.Pin.Set(Api.Mailbox[^1].Pin);
        await enrolment.ConfirmCommand.ExecuteAsync(null);
        Lock(enrolment.Lock, mode);
        enrolment.ProtectCommand.Execute(null);
        // Protecting may start a sign-in on its own; this waits for it if one is running and
        // returns at once otherwise.
        await SettleAsync(shell.Connection.SignIn.SignInCommand);
        if (password is not null)
        {
            // With a password given, sign-in is run again explicitly with it.
            shell.Connection.SignIn.Password.Set(password);
            await shell.Connection.SignIn.SignInCommand.ExecuteAsync(null);
        }

        // Signing in opens the accesses, which load.
        await SettleAsync(shell.Access.LoadCommand);

        return shell;
    }

    public static void Lock(LockSetupViewModel setup, LocalLockMode mode)
    {
        // First throws if no option offers the requested mode.
        setup.Selected = setup.Options.First(option => option.Mode == mode);
        // Password, confirmation and PIN are all filled whatever the mode, so one helper serves
        // every lock option.
        setup.Password.Set(LockPassword);
        setup.PasswordConfirm.Set(LockPassword);
        setup.Pin.Set(LockPin);
    }

    /// <summary>Shows <paramref name="page"/> and waits for what entering it started.</summary>
    public static async Task ShowAsync(PackagerShellViewModel shell, PackagerPageViewModel page, params IAsyncRelayCommand[] started)
    {
        shell.NavigateCommand.Execute(page);
        await SettleAsync(started);
    }

    public static async Task SettleAsync(params IAsyncRelayCommand[] commands)
    {
        // Commands are awaited one after another; one that is not running is skipped, and a
        // faulted task rethrows here.
        foreach (var command in commands)
        {
            if (command.ExecutionTask is { } running)
            {
                await running;
            }
        }
    }

    public void Dispose()
    {
        // The certificate is disposed before the server.
        _certificate?.Dispose();
        Server.Dispose();
    }

    // IConfiguratorHttpFactory: the build's address is this machine; the connection goes to the stand-in.
    public Uri DefaultRoutesBase { get; } = new("https://localhost/v1/vpn/");

    /// <summary>
    /// Each client gets a new Network handler over the server connection for that certificate;
    /// disposeHandler false leaves the handler chain alive when the client is disposed.
    /// </summary>
    public HttpClient Create(X509Certificate2 certificate)
        => new(new Network(this) { InnerHandler = Api.Connect(certificate) }, disposeHandler: false);

    private sealed class Network(PackagerWorld world) : DelegatingHandler
    {
        /// <summary>
        /// The throw happens before the inner handler is reached, so the server never sees the
        /// request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => world.NetworkDown ? throw new HttpRequestException("The network is down.") : base.SendAsync(request, cancellationToken);
    }

    // IEnrollmentStore (DPAPI files on Windows)
    public byte[]? LoadCurrent() => Current;
    public byte[]? LoadPending() => Pending;
    /// <summary>
    /// ToArray copies the span, so later changes to the caller's buffer do not reach the stored
    /// blob.
    /// </summary>
    public void SavePending(ReadOnlySpan<byte> blob) => Pending = blob.ToArray();
    public void ReplaceCurrent(ReadOnlySpan<byte> blob) => Current = blob.ToArray();
    public void DiscardPending() => Pending = null;
    public void Wipe() => (Current, Pending) = (null, null);

    public void Promote()
    {
        // With a pending blob it becomes current; with none, current is kept; pending is cleared
        // either way.
        Current = Pending ?? Current;
        Pending = null;
    }

    // IEnrollmentCertificateStore (a CNG key on Windows)
    X509Certificate2? IEnrollmentCertificateStore.Load() => _certificate;
    public void Delete() => _certificate = null;

    public X509Certificate2 Create(string productName)
    {
        // A new P-256 key on every call; the validity window uses the real clock, not Time,
        // starting five minutes back and ending five years ahead.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={productName} Configurator", key, HashAlgorithmName.SHA256);
        return _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));
    }

    // ILockStateStore
    public int? ReadFailures() => Failures;
    public void WriteFailures(int failures) => Failures = failures;
    public void Clear() => Failures = null;

    // ILegacyDataPurger: no earlier version left anything here.
    public IReadOnlyList<string> Purge() => [];

    // IPackagerSettingsStore
    PackagerSettings IPackagerSettingsStore.Load() => _settings;
    public void Save(PackagerSettings settings) => _settings = settings;

    // IDialogService: the operator confirms.
    public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken)
    {
        // Every confirmation is recorded for assertions and accepted.
        Confirmations.Add(request);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Acknowledgements are accepted but not recorded.
    /// </summary>
    public Task<bool> AcknowledgeAsync(string title, string message, string okText, CancellationToken cancellationToken)
        => Task.FromResult(true);

    // IClipboardService
    public Task SetTextAsync(string text, bool sensitive, CancellationToken cancellationToken)
    {
        // The sensitive flag is ignored; GetTextAsync returns the last text set.
        Clipboard = text;
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync(CancellationToken cancellationToken) => Task.FromResult(Clipboard);

    // IUiDispatcher: the tests run on one logical thread.
    public void Post(Action action) => action();

    // IPackagerDialogs
    public Task<PasswordEntry?> AskPasswordAsync(PasswordPrompt prompt, CancellationToken cancellationToken)
        => Task.FromResult<PasswordEntry?>(null);

    /// <summary>
    /// With no Picking set, the picker is treated as closed without a choice.
    /// </summary>
    public Task<bool> PickDirectoryUserAsync(DirectoryPickerViewModel picker, CancellationToken cancellationToken)
        => Picking?.Invoke(picker) ?? Task.FromResult(false);

    public void OpenHelp(Uri address)
    {
    }
}
