using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Device;

/// <summary>
/// The device's link to the management API. The kept installation key links the device (a proven
/// report, answered with the device token); the token then syncs it. A newer configuration the
/// server holds is verified and offered, never installed by itself: the user agrees to it
/// (<see cref="TakeAgreedUpdate"/>) and the profile service installs it. A token or key the server
/// refuses loses the link until a new key is imported.
/// </summary>
public sealed partial class DeviceLink : IDisposable
{
    private readonly IDeviceApi _api;
    private readonly IDeviceTokenStore _tokens;
    private readonly IProfileKeyStore _keys;
    private readonly PackageInstaller _packages;
    private readonly IPolicyStore _policyStore;
    private readonly TunnelManager _manager;
    private readonly DeviceStateFile _stateFile;
    private readonly string? _edition;
    private readonly RegistryMachineIdentity _identity;
    private readonly TimeProvider _time;
    private readonly ILogger<DeviceLink> _logger;
    private readonly PackageTunnelNames _packageTunnelNames;

    /// <summary>One sync, link or key change at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private DeviceStateRecord _state = new();
    private bool _loaded;
    private DeviceUpdateOffer? _pending;
    private IReadOnlyList<string> _packageTunnels = [];

    public DeviceLink(
        IDeviceApi api,
        IDeviceTokenStore tokens,
        IProfileKeyStore keys,
        PackageInstaller packages,
        IPolicyStore policyStore,
        TunnelManager manager,
        DeviceStateFile stateFile,
        string? edition,
        RegistryMachineIdentity identity,
        TimeProvider time,
        ILogger<DeviceLink> logger,
        PackageTunnelNames packageTunnelNames)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(packages);
        ArgumentNullException.ThrowIfNull(policyStore);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(stateFile);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(packageTunnelNames);
        _api = api;
        _tokens = tokens;
        _keys = keys;
        _packages = packages;
        _policyStore = policyStore;
        _manager = manager;
        _stateFile = stateFile;
        _edition = edition;
        _identity = identity;
        _time = time;
        _logger = logger;
        _packageTunnelNames = packageTunnelNames;
    }

    /// <summary>Raised after each sync and each change of the key, the link or the offer.</summary>
    public event EventHandler? Changed;

    /// <summary>The host of the management API; null when the build names none.</summary>
    public string? Host => _api.Host;

    /// <summary>The key in use came in only as the recovery of a lost link.</summary>
    public bool RestrictedKeyInUse => _state.Restricted;

    public bool HasToken() => _tokens.Exists();

    /// <summary>The server refused the device's token or key: only a new key links it again.</summary>
    public bool IsLinkLost() => _state.LinkLost;

    /// <summary>The first eight characters of the key's locator, for the logs.</summary>
    public string LocatorPrefix(InstallKey key) =>
        InstallKeyDerivation.IsEdition(_edition) ? InstallKeyDerivation.DeriveLocator(key, _edition!)[..8] : "-";

    public DeviceStatus Status(ConnectionSnapshot snapshot)
    {
        var state = _state;
        var pending = _pending;
        return new DeviceStatus
        {
            State = state.State ?? DeviceStates.Unknown,
            CheckedAt = state.CheckedAt,
            UpdatePending = pending is not null,
            UpdateSerial = pending?.Serial ?? 0,
            UpdateNoticeId = pending?.NoticeId ?? 0,
            UpdateInterruptsTunnel = pending is not null && Interrupts(snapshot),
            NeedsNewKey = state.LinkLost,
        };
    }

    /// <summary>Asks the background loop for a sync now.</summary>
    public void RequestSync()
    {
        try
        {
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // A sync is already asked for.
        }
    }

    /// <summary>
    /// The background loop: a sync at once, then every <see cref="DeviceSchedule.SyncInterval"/>,
    /// sooner after a failure or when <see cref="RequestSync"/> asks.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            ProfileResult? result = null;
            try
            {
                result = await CheckNowAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or CryptographicException or InvalidDataException)
            {
                LogPassFailed(_logger, exception.GetType().Name);
            }

            failures = result?.Outcome is ProfileOutcomes.UpToDate or ProfileOutcomes.UpdatePending
                or ProfileOutcomes.NoKey or ProfileOutcomes.DeviceUnknown ? 0 : failures + 1;
            var delay = result?.RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(seconds)
                : failures > 0 ? DeviceSchedule.RetryDelay(failures) : DeviceSchedule.SyncInterval;
            try
            {
                await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// One sync now: links the device first when it has a key and no token, then asks the server
    /// for its configuration; a newer one is verified and offered (<c>update_pending</c>).
    /// </summary>
    public async Task<ProfileResult> CheckNowAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            return await SyncAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Keeps an imported key for the profile updates and links the device with it. A key other than
    /// the one the token was issued for drops that token. A link that cannot be made now is made by
    /// a later sync.
    /// </summary>
    /// <param name="restricted">The key came in only as the recovery of a lost link.</param>
    public async Task KeepImportedKeyAsync(InstallKey key, CancellationToken cancellationToken, bool restricted = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            await _keys.SaveAsync(key, cancellationToken).ConfigureAwait(false);
            await SaveAsync(new DeviceStateRecord(Restricted: restricted), cancellationToken).ConfigureAwait(false);
            _pending = null;
            if (InstallKeyDerivation.IsEdition(_edition)
                && await _tokens.LoadKeyHashAsync(cancellationToken).ConfigureAwait(false)
                    != InstallKeyDerivation.DeriveLocator(key, _edition!))
            {
                _tokens.Delete();
            }

            if (!_tokens.Exists())
            {
                await LinkAsync(key, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Tells the server that the installation with this key failed.</summary>
    public Task ReportImportFailedAsync(InstallKey key, CancellationToken cancellationToken) =>
        DeviceReports.TrySendFailureAsync(_api, key, _edition, _identity, cancellationToken);

    /// <summary>
    /// The offer the user agreed to, when the agreement is for the offer in hand: same serial, and
    /// the interruption of the tunnel acknowledged when the update interrupts it. Otherwise null,
    /// with the result to answer, or none when nothing is offered.
    /// </summary>
    public DeviceUpdateOffer? TakeAgreedUpdate(ApplyProfileUpdateRequest request, out ProfileResult? result)
    {
        ArgumentNullException.ThrowIfNull(request);
        result = null;
        if (_pending is not { } pending)
        {
            return null;
        }

        if (request.Serial != pending.Serial)
        {
            result = Result(ProfileOutcomes.UpdateChanged) with { Serial = pending.Serial };
            return null;
        }

        if (Interrupts(_manager.Snapshot) && !request.AcknowledgesInterruption)
        {
            result = Result(ProfileOutcomes.UpdatePending) with { Serial = pending.Serial, NoticeId = pending.NoticeId, InterruptsTunnel = true };
            return null;
        }

        return pending;
    }

    /// <summary>The agreed offer was dealt with: it is offered no more.</summary>
    public void PendingDone()
    {
        _pending = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _gate.Dispose();
        _wake.Dispose();
    }

    private async Task<ProfileResult> SyncAsync(CancellationToken cancellationToken)
    {
        if (_state.LinkLost)
        {
            return Result(ProfileOutcomes.DeviceUnknown) with { OfferKey = true };
        }

        if (!_tokens.Exists())
        {
            if (await _keys.LoadAsync(cancellationToken).ConfigureAwait(false) is not { } key)
            {
                return Result(ProfileOutcomes.NoKey) with { OfferKey = true };
            }

            if (await LinkAsync(key, cancellationToken).ConfigureAwait(false) is { } refused)
            {
                return refused;
            }
        }

        if (await _tokens.LoadAsync(cancellationToken).ConfigureAwait(false) is not { } token)
        {
            return Result(ProfileOutcomes.NoKey) with { OfferKey = true };
        }

        var applied = _policyStore.ReadState().LastAcceptedSerial ?? 0;
        var answer = await _api.SyncAsync(token, applied, cancellationToken).ConfigureAwait(false);
        if (answer.Status != DeviceCallStatus.Succeeded)
        {
            LogSyncFailed(_logger, answer.Status.ToString(), answer.HttpStatus);
            if (answer.Status == DeviceCallStatus.Unauthorized)
            {
                // The server no longer knows this token: the device is unlinked.
                _tokens.Delete();
                _pending = null;
                await SaveAsync(_state with { LinkLost = true, State = DeviceStates.Revoked }, cancellationToken)
                    .ConfigureAwait(false);
            }

            return Refusal(answer) with { OfferKey = answer.Status == DeviceCallStatus.Unauthorized };
        }

        await SaveAsync(_state with { State = DeviceStates.Active, CheckedAt = _time.GetUtcNow() }, cancellationToken)
            .ConfigureAwait(false);
        if (answer.Sync is not { Package: { } package } sync || sync.Serial <= applied)
        {
            _pending = null;
            return Result(ProfileOutcomes.UpToDate) with { Serial = applied };
        }

        // Only a configuration that would install is offered.
        var verified = _packages.Verify(package, false);
        if (!verified.Succeeded)
        {
            _pending = null;
            LogOfferRefused(_logger, sync.Serial, verified.Error ?? "-");
            return Result(ProfileService.OutcomeOfInstall(verified.Error)) with { Serial = sync.Serial };
        }

        _packageTunnels = await _packageTunnelNames.ReadAsync(cancellationToken).ConfigureAwait(false);
        _pending = new DeviceUpdateOffer(sync.Serial, package, sync.NoticeId);
        LogOffered(_logger, sync.Serial);
        return Result(ProfileOutcomes.UpdatePending) with
        {
            Serial = sync.Serial,
            NoticeId = sync.NoticeId,
            InterruptsTunnel = Interrupts(_manager.Snapshot),
        };
    }

    /// <summary>Links the device with the key; null once the token is kept, else the refusal.</summary>
    private async Task<ProfileResult?> LinkAsync(InstallKey key, CancellationToken cancellationToken)
    {
        var answer = await DeviceReports.ReportAsync(
            _api, key, _edition, _identity, InstallKeyProof.ResultOk, cancellationToken).ConfigureAwait(false);
        if (answer is { Status: DeviceCallStatus.Succeeded, Token: { } token })
        {
            await _tokens.SaveAsync(token, InstallKeyDerivation.DeriveLocator(key, _edition!), cancellationToken)
                .ConfigureAwait(false);
            LogLinked(_logger, LocatorPrefix(key));
            return null;
        }

        LogLinkFailed(_logger, answer.Status.ToString(), answer.HttpStatus);
        if (answer.Status is DeviceCallStatus.Refused or DeviceCallStatus.Unauthorized)
        {
            // The server does not take this key (revoked): a new one is needed.
            await SaveAsync(_state with { LinkLost = true, State = DeviceStates.Revoked }, cancellationToken)
                .ConfigureAwait(false);
        }

        return Refusal(answer) with { OfferKey = answer.Status is DeviceCallStatus.Refused or DeviceCallStatus.Unauthorized };
    }

    /// <summary>Whether applying the offer would cut the active tunnel: it is one of the package's.</summary>
    private bool Interrupts(ConnectionSnapshot snapshot) =>
        snapshot.HasActiveTunnel && snapshot.ActiveDisplayName is { } active
        && _packageTunnels.Any(name => TunnelDisplayName.AreSame(name, active));

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (!_loaded)
        {
            _state = await _stateFile.ReadAsync(cancellationToken).ConfigureAwait(false);
            _loaded = true;
        }
    }

    /// <summary>Keeps the state; a state that cannot be written lasts until the service stops.</summary>
    private async Task SaveAsync(DeviceStateRecord state, CancellationToken cancellationToken)
    {
        _state = state;
        try
        {
            await _stateFile.WriteAsync(state, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogStateUnwritable(_logger, exception.GetType().Name);
        }
    }

    private ProfileResult Refusal(DeviceApiAnswer answer) => Result(answer.Status switch
    {
        DeviceCallStatus.RateLimited => ProfileOutcomes.RateLimited,
        DeviceCallStatus.Refused => ProfileOutcomes.KeyRefused,
        DeviceCallStatus.Unauthorized => ProfileOutcomes.DeviceUnknown,
        DeviceCallStatus.Unavailable => ProfileOutcomes.Unavailable,
        _ => ProfileOutcomes.Network,
    }) with
    {
        HttpStatus = answer.HttpStatus == 0 ? null : answer.HttpStatus,
        RetryAfterSeconds = answer.RetryAfter is { } retryAfter ? (int)Math.Ceiling(retryAfter.TotalSeconds) : null,
    };

    private ProfileResult Result(string outcome) => new() { Outcome = outcome, Host = Host };

    [LoggerMessage(Level = LogLevel.Information, Message = "Device linked to the management API (locator {LocatorPrefix}...).")]
    private static partial void LogLinked(ILogger logger, string locatorPrefix);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The device could not be linked: {Status} (HTTP {HttpStatus}).")]
    private static partial void LogLinkFailed(ILogger logger, string status, int httpStatus);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device sync failed: {Status} (HTTP {HttpStatus}).")]
    private static partial void LogSyncFailed(ILogger logger, string status, int httpStatus);

    [LoggerMessage(Level = LogLevel.Information, Message = "Configuration {Serial} offered by the management API.")]
    private static partial void LogOffered(ILogger logger, long serial);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Configuration {Serial} of the management API refused ({Error}): not offered.")]
    private static partial void LogOfferRefused(ILogger logger, long serial, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device sync failed ({ExceptionType}).")]
    private static partial void LogPassFailed(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The device state cannot be written ({ExceptionType}).")]
    private static partial void LogStateUnwritable(ILogger logger, string exceptionType);
}

/// <summary>A configuration of the management API offered to the user: its serial and the package.</summary>
public sealed record DeviceUpdateOffer(long Serial, string Package, long NoticeId)
{
    /// <summary>The package is left out: it holds keys.</summary>
    public override string ToString() => $"DeviceUpdateOffer {{ Serial = {Serial} }}";
}
