using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// This device's standing with the management API: the stored enrolment and its lock, the opened
/// configuration, the client certificate, the tokens, the tenants the account may work in and the
/// features the server has refused. Every page reads it; the API is reached through <see cref="Api"/>.
/// </summary>
/// <remarks>
/// A new enrolment is saved as pending and promoted to current by its first successful sign-in, so a
/// configuration the server never accepted does not replace one it did.
/// </remarks>
public sealed class PackagerSession : IDisposable
{
    private readonly ConfiguratorApiClient _unconfigured;
    private readonly HashSet<string> _refused = new(StringComparer.Ordinal);
    private ConfiguratorApiClient? _api;
    private ConfiguratorApiClient? _enrollment;
    private ApiSession? _tokens;
    private X509Certificate2? _certificate;
    private bool _pending;

    public PackagerSession(PackagerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        Environment = environment;
        // Too many failed unlocks remove the stored enrolment; the guard clears its own count.
        Lock = new LocalLockGuard(environment.LockState, environment.Enrollments.Wipe);
        _unconfigured = new ConfiguratorApiClient(null, null, null, Tenants);
        // A refusal holds for the tenant it was given in.
        Tenants.Changed += (_, _) => _refused.Clear();
    }

    /// <summary>Raised when the account, the sign-in or the tenants change; possibly off the UI thread.</summary>
    public event EventHandler? Changed;

    public PackagerEnvironment Environment { get; }

    /// <summary>The management API of the opened configuration; before one is opened, every call answers signed out.</summary>
    public ConfiguratorApiClient Api => _api ?? _unconfigured;

    public TenantContext Tenants { get; } = new();

    public LocalLockGuard Lock { get; }

    public EnrollmentConfiguration? Configuration { get; private set; }

    public ConfiguratorCapabilities Capabilities => Configuration?.Capabilities ?? ConfiguratorCapabilities.None;

    /// <summary>The tenants the server listed at sign-in.</summary>
    public IReadOnlyList<TenantRecord> AllowedTenants { get; private set; } = [];

    public bool IsUnlocked => Configuration is not null;

    public bool IsSignedIn => _tokens?.IsSignedIn == true;

    public bool HasTenant => Tenants.HasTenant;

    public bool HasStoredAccount => StoredBlob(out _) is not null;

    /// <summary>The fingerprint of this device's client certificate; null before one exists.</summary>
    public string? CertificateFingerprint
        => (_certificate ??= Environment.Certificates.Load()) is { } certificate
            ? EnrollmentProof.CertificateFingerprint(certificate.RawData)
            : null;

    /// <summary>
    /// The stored, locked enrolment: a pending one first, since it is the newer, else the current
    /// one. <paramref name="proven"/> tells whether a sign-in has already accepted it.
    /// </summary>
    public byte[]? StoredBlob(out bool proven)
    {
        byte[]? pending = Environment.Enrollments.LoadPending();
        proven = pending is null;
        return pending ?? Environment.Enrollments.LoadCurrent();
    }

    /// <summary>
    /// Admits the unlocked configuration against this build's API address and this device's
    /// certificate, and makes it the session's. Null when admitted; otherwise the refusal code.
    /// </summary>
    public string? Open(byte[] inner, bool proven)
    {
        ArgumentNullException.ThrowIfNull(inner);
        string json;
        try
        {
            json = new UTF8Encoding(false, true).GetString(inner);
        }
        catch (DecoderFallbackException)
        {
            return EnrollmentConfigurationErrors.Invalid;
        }

        if (Environment.Http.DefaultRoutesBase is not { } pinned)
        {
            return EnrollmentConfigurationErrors.ApiAddressRefused;
        }

        if (EnrollmentConfiguration.TryRead(json, CertificateFingerprint, pinned, out EnrollmentConfiguration? configuration,
                out _) is { } error)
        {
            return error;
        }

        Activate(configuration!, !proven);
        return null;
    }

    /// <summary>Makes an admitted configuration the session's, signed out.</summary>
    /// <param name="pending">Whether it is stored as pending, to be promoted by its first sign-in.</param>
    public void Activate(EnrollmentConfiguration configuration, bool pending)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        CloseApi();
        Configuration = configuration;
        _pending = pending;
        _tokens = new ApiSession(configuration.ApiKey);
        // The server ending the session (a refused token) is a change the screens follow.
        _tokens.Ended += (_, _) => OnChanged();
        _api = new ConfiguratorApiClient(Environment.Http.Create(EnsureCertificate()), configuration.RoutesBase, _tokens, Tenants);
        OnChanged();
    }

    /// <summary>A client for the enrolment routes of this build's API; null when the build names none.</summary>
    public ConfiguratorApiClient? CreateEnrollmentClient()
        => Environment.Http.DefaultRoutesBase is { } routes
            ? _enrollment ??= new ConfiguratorApiClient(Environment.Http.Create(EnsureCertificate()), routes, null, null)
            : null;

    /// <summary>This device's client certificate, made the first time it is needed.</summary>
    public X509Certificate2 EnsureCertificate()
        => _certificate ??= Environment.Certificates.Load() ?? Environment.Certificates.Create(Environment.ProductName);

    /// <summary>
    /// Signs in with the configuration's key and account, then lists the tenants the account may
    /// work in. A first sign-in promotes a pending enrolment.
    /// </summary>
    public async Task<ApiAnswer<bool>> SignInAsync(string? password, string? totp, CancellationToken cancellationToken)
    {
        if (Configuration is not { } configuration || _api is null)
        {
            return new ApiAnswer<bool> { Status = ApiCallStatus.SignedOut };
        }

        ApiAnswer<TokenInfo> signedIn = await _api.SignInAsync(configuration.Account, password ?? configuration.Password, totp,
            cancellationToken);
        if (!signedIn.IsSuccess)
        {
            return signedIn.Without<bool>();
        }

        if (_pending)
        {
            Environment.Enrollments.Promote();
            _pending = false;
        }

        _refused.Clear();
        ApiAnswer<IReadOnlyList<TenantRecord>> tenants = await _api.ListTenantsAsync(cancellationToken);
        AllowedTenants = tenants.IsSuccess ? tenants.Value! : [];
        OnChanged();
        return tenants.IsSuccess
            ? new ApiAnswer<bool> { Status = ApiCallStatus.Succeeded, HttpStatus = tenants.HttpStatus, Value = true }
            : tenants.Without<bool>();
    }

    /// <summary>Gives the tokens back and leaves the tenant; the configuration stays open.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_api is not null)
            {
                await _api.SignOutAsync(cancellationToken);
            }
        }
        finally
        {
            AllowedTenants = [];
            Tenants.Choose(null);
            OnChanged();
        }
    }

    /// <summary>
    /// The server refused the key or the certificate: a pending enrolment is dropped, a current one
    /// removed, and the session closed.
    /// </summary>
    public void CloseRefusedAccount()
    {
        if (_pending)
        {
            Environment.Enrollments.DiscardPending();
        }
        else
        {
            Environment.Enrollments.Wipe();
        }

        Close();
    }

    /// <summary>
    /// Removes this device's enrolment, its lock count, its certificate and any pending activation,
    /// then the data of earlier versions. True when earlier versions' data was removed too.
    /// </summary>
    public async Task<bool> ForgetAsync(CancellationToken cancellationToken)
    {
        await SignOutAsync(cancellationToken);
        Environment.Enrollments.Wipe();
        Environment.LockState.Clear();
        Environment.Certificates.Delete();
        Environment.PendingActivation.Discard();
        _enrollment?.Dispose();
        _enrollment = null;
        _certificate?.Dispose();
        _certificate = null;
        Close();
        return Environment.LegacyData.Purge().Count > 0;
    }

    public bool IsRefusedByServer(string feature) => _refused.Contains(feature);

    public void MarkRefusedByServer(string feature)
    {
        if (_refused.Add(feature))
        {
            OnChanged();
        }
    }

    public void Dispose()
    {
        CloseApi();
        _enrollment?.Dispose();
        _certificate?.Dispose();
        Lock.Lock();
    }

    private void Close()
    {
        CloseApi();
        Configuration = null;
        _pending = false;
        AllowedTenants = [];
        Lock.Lock();
        Tenants.Choose(null);
        OnChanged();
    }

    private void CloseApi()
    {
        _tokens?.Dispose();
        _tokens = null;
        _api?.Dispose();
        _api = null;
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
