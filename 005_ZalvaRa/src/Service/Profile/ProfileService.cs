using System.Text;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Installer.Actions;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// Profile import and update behind the service's IPC: the device link, the
/// fetch and the package installation meet here.
/// </summary>
public sealed partial class ProfileService : IDisposable
{
    private readonly IInstallKeySource _source;
    private readonly IProfileKeyStore _keys;
    private readonly PackageInstaller _packages;
    private readonly TunnelManager _manager;
    private readonly ITunnelPolicyProvider _policy;
    private readonly ILogger<ProfileService> _logger;
    private readonly DeviceLink _device;
    private readonly KeyAttemptLimiter _attempts;
    private readonly CallerFingerprint _callers;
    /// <summary>
    /// Shared by ApplyPendingAsync and InstallKeyPackageAsync, so an import and an agreed update
    /// never install at the same time. SemaphoreSlim is not reentrant: code that holds it must not
    /// call a path that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProfileService(
        IInstallKeySource source,
        IProfileKeyStore keys,
        PackageInstaller packages,
        TunnelManager manager,
        ITunnelPolicyProvider policy,
        DeviceLink device,
        KeyAttemptLimiter attempts,
        CallerFingerprint callers,
        ILogger<ProfileService> logger)
    {
        ArgumentNullException.ThrowIfNull(callers);
        _callers = callers;
        ArgumentNullException.ThrowIfNull(attempts);
        _attempts = attempts;
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(packages);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(logger);

        _source = source;
        _keys = keys;
        _packages = packages;
        _manager = manager;
        _policy = policy;
        _device = device;
        _logger = logger;
    }

    public void Dispose() => _gate.Dispose();

    public bool HasKey() => _keys.Exists();

    /// <summary>
    /// Fetch, verification and installation of a typed installation key.
    /// </summary>
    /// <returns>
    /// The result of the import; a failure is told by its outcome.
    /// </returns>
    public async Task<ProfileResult> ImportAsync(
        string typedKey, CancellationToken cancellationToken,
        bool restricted = false, string? userId = null,
        Func<Func<Task<ProfileResult>>, Task<ProfileResult>>? serialize = null)
    {
        // A byte order mark or surrounding whitespace is not part of a key.
        string? typed = typedKey?.Trim('\uFEFF', ' ', '\t', '\r', '\n');
        // A malformed or wrong-product key returns before any caller is looked up. Mistyping
        // therefore never reserves an attempt.
        if (!InstallKey.TryParse(typed, out InstallKey key))
        {
            return Result(
                InstallKey.Inspect(typed) == InstallKeyInputStatus.WrongKeyOrProduct
                    ? "key_wrong_product"
                    : "key_invalid");
        }

        // This check avoids spending an attempt when the policy is already unreadable.
        // InstallKeyPackageAsync checks again under the gate after a refresh, because the policy
        // can change in between.
        if (restricted && _policy.Current.Resolved.Error != null)
        {
            // A restricted key must never drag an unusable record into the
            // policy that installs it: the error is its only expression.
            return Result("import_restricted");
        }

        // The attempts are counted per caller fingerprint. A call without a
        // user stays without a count.
        string? caller = userId == null
            ? null
            : await _callers.OfAsync(userId, cancellationToken).ConfigureAwait(false);
        // The default reservation is used only when caller is non-null. It is never passed to
        // ReleaseAsync without a real reservation.
        KeyAttemptReservation reservation = default;
        if (caller != null)
        {
            // Computed before the reservation, so both the allowed and the refused log lines carry
            // the same prefix.
            string locatorPrefix = _device.LocatorPrefix(key);
            reservation = await _attempts.ReserveAsync(caller, cancellationToken).ConfigureAwait(false);
            if (reservation.SecondsToWait is int seconds)
            {
                LogKeyAttemptLimited(_logger, caller, locatorPrefix, seconds);
                return Result("key_attempts_limited") with { RetryAfterSeconds = seconds };
            }
            LogKeyAttempt(_logger, caller, locatorPrefix);
        }
        ProfileResult result = await FetchAndInstallAsync(key, restricted, serialize, cancellationToken)
            .ConfigureAwait(false);
        if (caller != null)
        {
            // CancellationToken.None makes sure the success or release is recorded even if the
            // import's token was cancelled after the work finished.
            if (result.Outcome == "imported")
            {
                // Acceptance is permanent: after it the client comes and goes without
                // consequences, or hitting the limit would cost the user their access.
                await _attempts.SucceededAsync(caller, CancellationToken.None).ConfigureAwait(false);
            }
            else if (!CountsAsAttempt(result.Outcome))
            {
                // The event is not the user's: the typing stays free.
                await _attempts.ReleaseAsync(caller, reservation, CancellationToken.None).ConfigureAwait(false);
            }
        }
        // This runs whether or not a caller was counted. It runs only for "signature_invalid",
        // "invalid" and "store_failed".
        if (IsFailedInstallation(result.Outcome))
        {
            // Reported after a permanent error, so the device stops asking for
            // something that cannot be installed.
            await _device.ReportImportFailedAsync(key, cancellationToken).ConfigureAwait(false);
        }
        return result;
    }

    public async Task KeepAsync(InstallKey key, CancellationToken cancellationToken)
    {
        await _device.KeepImportedKeyAsync(key, cancellationToken).ConfigureAwait(false);
        LogKeyKept(_logger);
    }

    public Task<ProfileResult> UpdateAsync(CancellationToken cancellationToken)
        => _device.CheckNowAsync(cancellationToken);

    /// <summary>
    /// Applies the update the user agreed to: the package held with the
    /// agreement goes through the deployment's signature and serial exactly
    /// like an automatic update — the agreement is permission, nothing else.
    /// </summary>
    public async Task<ProfileResult> ApplyPendingAsync(
        ApplyProfileUpdateRequest request, CancellationToken cancellationToken,
        bool callerMaySetPolicy = true)
    {
        // The gate serialises the agreement with the updater's passes: the
        // serial refuses the older one, and then the agreement must not show
        // success.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A null agreement can still come with a result of its own, which is returned as is.
            // Without either, the caller is told the device is up to date.
            if (_device.TakeAgreedUpdate(request, out ProfileResult? result) is not { } agreement)
                return result ?? new ProfileResult { Outcome = "up_to_date", Host = _device.Host };

            // A key restricted to exclude changes must not bring the account's own
            // policy along: the deployment is installed with that policy as it
            // stands, and if the policy cannot be read then there is nothing to
            // install.
            bool guarded = !callerMaySetPolicy && _device.RestrictedKeyInUse;
            // As with ImportAsync, an unreadable policy refuses the restricted path before
            // anything is installed.
            if (guarded && _policy.Current.Resolved.Error != null)
                return new ProfileResult { Outcome = "import_restricted", Host = _device.Host };
            // The fence holds the policy as read just now. The install is checked against it, not
            // against a policy the package would bring.
            var fence = guarded ? new PackageInstallGuard(_policy.Current.Policy) : null;

            ProfileResult installed = await InstallAsync(
                agreement.Package, requireNewer: true, cancellationToken, fence)
                .ConfigureAwait(false) with { Host = _device.Host };
            // Only "store_failed" leaves PendingDone uncalled. Every other outcome ends the
            // agreement, including refusals for signature or serial.
            if (installed.Outcome != "store_failed") _device.PendingDone();
            return installed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Outcome of a failed key fetch, as a distinguishable result.</summary>
    public static string OutcomeOfFetch(string status) => status switch
    {
        "key_not_found" => "key_revoked",
        "key_forbidden" => "forbidden",
        "key_incorrect" => "key_incorrect",
        "key_not_package" => "invalid",
        "key_no_base" => "unavailable",
        "key_invalid" => "key_invalid",
        "key_wrong_product" => "key_wrong_product",
        _ => "network",
    };

    /// <summary>Outcome of a refused installation, as a distinguishable result.</summary>
    public static string OutcomeOfInstall(string? error) => error switch
    {
        "up_to_date" => "up_to_date",
        "restricted" => "import_restricted",
        "deployment_rolled_back" => "serial_refused",
        "deployment_signature_invalid" => "signature_invalid",
        "store_failed" => "store_failed",
        _ => "invalid",
    };

    /// <summary>
    /// Fetch and install, through <paramref name="serialize"/> under the
    /// service's other work when it is given.
    /// </summary>
    private async Task<ProfileResult> FetchAndInstallAsync(
        InstallKey key, bool restricted,
        Func<Func<Task<ProfileResult>>, Task<ProfileResult>>? serialize,
        CancellationToken cancellationToken)
    {
        InstallKeyFetch fetch = await _source.FetchAsync(key.ToCanonicalString(), cancellationToken).ConfigureAwait(false);
        if (!fetch.Succeeded)
        {
            var outcome = OutcomeOfFetch(fetch.Status);
            LogFetchFailed(_logger, fetch.Status, fetch.HttpStatus);
            // OutcomeOfInstall(null) is "invalid". A fetch that maps to that same string
            // ("key_not_package") is reported as "not_a_package", so a body that is not a package
            // stays distinct from a package refused at install. A zero HttpStatus means no HTTP
            // answer and is left out of the result.
            return Result(outcome == ProfileService.OutcomeOfInstall(null) ? "not_a_package" : outcome)
                with { HttpStatus = fetch.HttpStatus == 0 ? null : fetch.HttpStatus };
        }
        // The package is copied into a string before the fetched bytes are cleared. The install
        // works from the string only, so clearing the buffer here cannot affect it.
        string package = Encoding.ASCII.GetString(fetch.Package);
        Array.Clear(fetch.Package);
        return await (serialize == null
            ? InstallKeyPackageAsync(key, package, restricted, cancellationToken)
            : serialize(() => InstallKeyPackageAsync(key, package, restricted, cancellationToken)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Install of a package fetched for a key, under the gate shared with the
    /// updater's passes: they are not concurrent with the installation.
    /// </summary>
    private async Task<ProfileResult> InstallKeyPackageAsync(
        InstallKey key, string package, bool restricted, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A restricted import re-reads the policy and goes on only with a
            // readable policy and a lost device link.
            PolicySnapshot policy = _policy.Current;
            if (restricted)
            {
                // A restricted import also goes on only while the device link is lost, and it is
                // checked against the freshly refreshed policy, not the cached one.
                policy = await _policy.RefreshAsync(cancellationToken).ConfigureAwait(false);
                if (policy.Resolved.Error != null || !_device.IsLinkLost())
                    return Result("import_restricted");
            }
            // The serial has to be newer only once a configuration is installed. On a device
            // without one, the first key import accepts any serial.
            ProfileResult installed = await InstallAsync(
                package, _packages.IsConfigured(), cancellationToken,
                restricted ? new PackageInstallGuard(policy.Policy) : null,
                // The key is kept once the deployment is installed, while the
                // updater's passes still wait for the gate.
                committed: () => KeepKeyAsync(key, restricted))
                .ConfigureAwait(false);
            // A refusal for an unchanged serial is told as such, and an update
            // through a key as an import.
            return installed.Outcome switch
            {
                "up_to_date" => installed with { Outcome = "serial_refused" },
                "updated" => installed with { Outcome = "imported" },
                _ => installed,
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Keeps the key in DPAPI of SYSTEM, best-effort. Not keeping it is never
    /// grounds for failure: the deployment is already installed, and the device
    /// simply cannot obtain its device token.
    /// </summary>
    /// <param name="restricted">
    /// Keeps the restriction: the device returns with the same allowance.
    /// </param>
    private async Task KeepKeyAsync(InstallKey key, bool restricted)
    {
        try
        {
            // CancellationToken.None is used because the deployment is already installed at this
            // point. Cancelling would only lose the key.
            await _device.KeepImportedKeyAsync(key, CancellationToken.None, restricted).ConfigureAwait(false);
            LogKeyKept(_logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Only the exception type is logged, never its message, so nothing from the key
            // reaches the log. Other exception types propagate.
            LogKeyNotKept(_logger, ex.GetType().Name);
        }
    }

    /// <summary>True for the outcomes that mean the typed key was not redeemed.</summary>
    private static bool CountsAsAttempt(string outcome) => outcome
        is "key_revoked" or "key_incorrect" or "forbidden" or "not_a_package"
        or "signature_invalid" or "invalid";

    /// <summary>The outcomes that mean the device's own installation did not take.</summary>
    private static bool IsFailedInstallation(string outcome) => outcome
        is "signature_invalid" or "invalid" or "store_failed";

    /// <summary>
    /// Installs the verified deployment, re-reads the policy and reconnects an
    /// active tunnel that the package carries.
    /// </summary>
    /// <param name="committed">
    /// Runs after a successful installation, before the policy is re-read and
    /// the tunnel reconnected.
    /// </param>
    private async Task<ProfileResult> InstallAsync(
        string package, bool requireNewer, CancellationToken cancellationToken,
        PackageInstallGuard? guard = null, Func<Task>? committed = null)
    {
        // No progress is reported: the callback does nothing.
        PackageInstallResult result = await _packages.InstallAsync(package, false, _ => Task.CompletedTask,
            cancellationToken, null, requireNewer, guard)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            if (result.Error is "up_to_date" or "deployment_rolled_back")
                LogSerialRefused(_logger, result.Error ?? "-");
            else
                LogInstallRefused(_logger, result.Error ?? "-");
            // The serial of the refused package is passed on so the caller can show what was
            // refused.
            return Result(OutcomeOfInstall(result.Error)) with { Serial = result.Serial };
        }
        if (committed != null)
        {
            // The commit runs before the policy refresh and the reconnect, while the gate is still
            // held.
            await committed().ConfigureAwait(false);
        }

        // The evaluated policy is re-read: the installed package may change it.
        _policy.Invalidate();
        // CancellationToken.None is used because the installation has already happened. A
        // cancellation here would leave the policy evaluated against the previous package.
        await _policy.RefreshAsync(CancellationToken.None).ConfigureAwait(false);

        // Report is relied on to be present whenever Succeeded is true. The tunnels are copied
        // once and used for the reconnect, the log and the result.
        List<PackageTunnel> tunnels = [.. result.Report!.Tunnels];
        // A reconnect failure is logged inside ReconnectIfChangedAsync and never turns the result
        // into a failure.
        await ReconnectIfChangedAsync(tunnels, CancellationToken.None).ConfigureAwait(false);

        LogApplied(_logger, result.Report!.Serial, tunnels.Count);
        return Result("updated") with
        {
            Serial = result.Report!.Serial,
            Tunnels = tunnels.Select(tunnel => tunnel.DisplayName).ToArray(),
        };
    }

    /// <summary>
    /// Reconnects the active tunnel when the package carries it. TunnelManager
    /// serialises the tunnel IOs.
    /// </summary>
    private async Task ReconnectIfChangedAsync(List<PackageTunnel> tunnels, CancellationToken cancellationToken)
    {
        if (_manager.Snapshot is not { HasActiveTunnel: true } snapshot)
            return;
        string? active = snapshot.ActiveTunnel;
        // Only the active tunnel is reconnected, and only when the package carries its id,
        // compared ordinally. Tunnels that are not connected are left alone.
        if (active is null || !tunnels.Exists(tunnel => string.Equals(tunnel.Id, active, StringComparison.Ordinal)))
            return;

        try
        {
            // The tunnel is disconnected first so it comes back up with the new configuration. If
            // ConnectAsync then fails, the tunnel stays down and the failure is only logged.
            await _manager.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            await _manager.ConnectAsync(active, cancellationToken).ConfigureAwait(false);
            LogReconnected(_logger, active);
        }
        catch (TunnelOperationException ex)
        {
            LogReconnectFailed(_logger, active, ex.ErrorCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or OperationCanceledException
            or System.ComponentModel.Win32Exception)
        {
            LogReconnectFailed(_logger, active, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Host comes from the source here. The agreed-update path sets Host from the device link
    /// instead.
    /// </summary>
    private ProfileResult Result(string outcome) => new() { Outcome = outcome, Host = _source.Host };

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Installation key kept (DPAPI of SYSTEM) for the profile updates.")]
    private static partial void LogKeyKept(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Installation key attempt by caller {Caller}: locator {LocatorPrefix}...")]
    private static partial void LogKeyAttempt(ILogger logger, string caller, string locatorPrefix);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Installation key attempt by caller {Caller} refused for {Seconds} s: locator {LocatorPrefix}...")]
    private static partial void LogKeyAttemptLimited(ILogger logger, string caller, string locatorPrefix, int seconds);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Installation key not kept ({ExceptionType}): the device cannot obtain its device token.")]
    private static partial void LogKeyNotKept(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Configuration of the installation key not obtained: {Status} (HTTP {HttpStatus}).")]
    private static partial void LogFetchFailed(ILogger logger, string status, int httpStatus);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Configuration refused: its serial is not newer than the one applied ({Error}).")]
    private static partial void LogSerialRefused(ILogger logger, string error);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Configuration not applied: {Error}.")]
    private static partial void LogInstallRefused(ILogger logger, string error);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Configuration applied: serial {Serial}, {Count} tunnel(s).")]
    private static partial void LogApplied(ILogger logger, long serial, int count);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Tunnel {TunnelId} connected again with its updated configuration.")]
    private static partial void LogReconnected(ILogger logger, string tunnelId);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Tunnel {TunnelId} could not be connected again after the update ({ErrorCode}).")]
    private static partial void LogReconnectFailed(ILogger logger, string tunnelId, string errorCode);
}
