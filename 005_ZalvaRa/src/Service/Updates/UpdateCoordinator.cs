using System.ComponentModel;
using System.IO;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Updates;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Updates;

/// <summary>
/// Owns the update lifecycle of the service: it checks on a schedule (and on demand), retries with
/// backoff, postpones mandatory installations only while the tunnel is still up, hands a VERIFIED
/// package to Windows Installer and keeps its outcome.
///
/// The install contract runs through this class: a package is installed ONLY after the manifest was
/// verified (signature, anti-replay, bounded), the downloaded file matched its hash and size, and its
/// Authenticode signature was verified. Until then
/// the installed version stays untouched; on success the service hands over to Windows Installer
/// (major upgrade), which replaces the binaries and restarts this very service in the new version.
/// At startup the
/// service reconciles its recorded attempt with <see cref="UpdateEnvironment.InstalledVersion"/>: a
/// newer installed version means the handover succeeded and the attempt is cleared. The state is only
/// ever written from the coordinator task; everything <see cref="Status"/> exposes is published
/// through an atomic snapshot.
/// </summary>
public sealed partial class UpdateCoordinator : IDisposable
{
    /// <summary>Granularity at which a due action may actually happen (check, grace period).</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    /// <summary>Minimum distance between two manual checks, so the pipe cannot be used to hammer.</summary>
    public static readonly TimeSpan ManualCheckCooldown = TimeSpan.FromMinutes(1);

    private readonly IUpdateSource _source;
    private readonly UpdateHttpClient _http;
    private readonly UpdatePackageStore _packages;
    private readonly UpdatePackageVerifier _verifier;
    private readonly IInstallerLauncher _launcher;
    private readonly UpdateStateStore _stateStore;
    private readonly TunnelManager _manager;
    private readonly IPolicyStore _policyStore;
    private readonly ITunnelPolicyProvider _tunnelPolicy;
    private readonly UpdateEnvironment _environment;
    private readonly TimeProvider _time;
    private readonly Func<double> _random;
    private readonly ILogger<UpdateCoordinator> _logger;

    /// <summary>
    /// _gate serialises every check, evaluation and install; _wake lets events cut the scheduler's
    /// sleep short.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private UpdateStateRecord _state = new();
    private UpdateManifest? _offer;
    private DateTimeOffset _nextCheckAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCheckStartedAt = DateTimeOffset.MinValue;
    private bool _notPublished;
    private string? _activity;
    private bool _installRequested;
    private OpenedPackage? _heldPackage;

    private UpdateStatus _status;

    public UpdateCoordinator(
        IUpdateSource source,
        UpdateHttpClient http,
        UpdatePackageStore packages,
        UpdatePackageVerifier verifier,
        IInstallerLauncher launcher,
        UpdateStateStore stateStore,
        TunnelManager manager,
        IPolicyStore policyStore,
        ITunnelPolicyProvider tunnelPolicy,
        UpdateEnvironment environment,
        TimeProvider time,
        ILogger<UpdateCoordinator> logger,
        Func<double>? random = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(packages);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(stateStore);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(policyStore);
        ArgumentNullException.ThrowIfNull(tunnelPolicy);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _source = source;
        _http = http;
        _packages = packages;
        _verifier = verifier;
        _launcher = launcher;
        _stateStore = stateStore;
        _manager = manager;
        _policyStore = policyStore;
        _tunnelPolicy = tunnelPolicy;
        _environment = environment;
        _time = time;
        _logger = logger;
        // The random source is injectable so that the jitter can be fixed; by default it returns
        // values in [0, 1).
        _random = random ?? (() => Random.Shared.NextDouble());

        // A snapshot exists before InitializeAsync, so Status can be read from construction on.
        _status = BuildStatus();
        _manager.StateChanged += OnTunnelStateChanged;
    }

    /// <summary>Raised (from the coordinator task) whenever the published <see cref="Status"/> changes.</summary>
    public event EventHandler<UpdateStatus>? Changed;

    /// <summary>The last published state snapshot. Never blocks and never touches disk or network.</summary>
    public UpdateStatus Status => Volatile.Read(ref _status);

    /// <summary>
    /// Loads the state and reconciles it with the installed version. Called once, early in startup, so
    /// the pipe can answer from the first command on: a `succeeded` handover is recognised by looking
    /// at the version (the attempt is recorded before the installer can stop this process), mid-download
    /// leftovers are cleaned up, and an attempt that installed nothing becomes an applied failed
    /// installation with its backoff.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _state = await _stateStore.ReadAsync(cancellationToken).ConfigureAwait(false);
            var now = _time.GetUtcNow();

            // A recorded attempt means the installer was launched and this process stopped before
            // any outcome was written.
            if (_state.AttemptVersion is { } attempted)
            {
                // An attempted version at or below the installed one counts as a completed
                // handover. An attempted version that does not parse takes the failure branch, so
                // it still increments FailedInstallations and gets a backoff.
                if (SemanticVersion.TryParse(attempted, out var attemptedVersion) &&
                    attemptedVersion <= _environment.InstalledVersion)
                {
                    LogUpdated(_logger, _environment.InstalledVersion.Text);
                    _state = _state with
                    {
                        AttemptVersion = null,
                        AttemptAt = null,
                        OfferVersion = null,
                        OfferFirstSeenAt = null,
                        FailedInstallations = 0,
                        NextInstallAt = null,
                        LastErrorCode = null,
                    };
                }
                else
                {
                    // Each start that finds a recorded attempt still pending counts one more
                    // failed installation. For example, two earlier failures give failed = 3, and
                    // the retry delay grows with that count.
                    var failed = _state.FailedInstallations + 1;
                    var retryAt = now + UpdatePlanner.InstallRetryDelay(failed, CheckInterval());
                    LogInstallFailed(_logger, attempted, _environment.InstalledVersion.Text,
                        Path.Combine(_environment.LogsFolder, LogFileName(attempted)), retryAt);
                    _state = _state with
                    {
                        AttemptVersion = null,
                        AttemptAt = null,
                        FailedInstallations = failed,
                        NextInstallAt = retryAt,
                        LastErrorCode = "update_install_failed",
                    };
                }

                // The state is saved only when an attempt was reconciled.
                await SaveAsync(cancellationToken).ConfigureAwait(false);
            }

            CleanPackages();
            // The first tick after startup checks right away instead of waiting a whole interval.
            _nextCheckAt = now; // first planning round right after startup
            Publish();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One scheduler round, run by the hosted service. It checks when the check is due (a lost round
    /// only postpones by <see cref="TickInterval"/>) and then evaluates the known offer. The returned
    /// delay tells the host how long to sleep before the next round — but the host skips the sleep as
    /// soon as <see cref="WaitAsync"/> was signalled.
    /// </summary>
    public async Task<TimeSpan> TickAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A check that is due runs before evaluation, so planning uses the newest offer.
            if (_time.GetUtcNow() >= _nextCheckAt)
            {
                await CheckCoreAsync(cancellationToken).ConfigureAwait(false);
            }

            await EvaluateCoreAsync(cancellationToken).ConfigureAwait(false);

            // The sleep is capped at TickInterval so that grace periods and retries are
            // re-evaluated at least every 30 s. For example, a check due in 5 minutes sleeps 30 s,
            // one due in 10 s sleeps 10 s, and an overdue one returns zero.
            var delay = _nextCheckAt - _time.GetUtcNow();
            if (delay < TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            return delay < TickInterval ? delay : TickInterval;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Blocks until the delay passed, the token is cancelled, or a wake was signalled
    /// (tunnel went down, manual check/install requested).
    /// </summary>
    public async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The UI's "check for updates" button: one forced check (within its cooldown) that starts
    /// planning right away, then the resulting status. A check that cannot acquire the coordinator
    /// lock simply reports back the current snapshot — the pipe must not hang for a check in flight.
    /// </summary>
    public async Task<UpdateStatus> CheckNowAsync(CancellationToken cancellationToken)
    {
        // The short wait keeps the pipe responsive. If a tick holds the lock for longer than a
        // second, the caller gets the current snapshot and no check runs.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false))
        {
            return Status;
        }

        try
        {
            // _lastCheckStartedAt starts at MinValue, so the first manual check always passes the
            // cooldown. Scheduled checks also set it, which means a manual check within a minute
            // of any check is skipped.
            if (_time.GetUtcNow() - _lastCheckStartedAt >= ManualCheckCooldown)
            {
                await CheckCoreAsync(cancellationToken).ConfigureAwait(false);
                // The wake lets the scheduler evaluate a new offer without waiting out its current
                // sleep.
                Wake();
            }

            return Status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marks the known offer as "install now". The install itself runs in the scheduler, guarded by
    /// the same single-flight lock as everything else, so its lifecycle events can never race with
    /// the check/evaluate sequences. Requires an offer; otherwise returns the current snapshot.
    /// </summary>
    public UpdateStatus RequestInstall()
    {
        // The offer is read without the lock. The request only sets a flag, and the actual install
        // runs later in a tick under _gate.
        if (_offer is not null)
        {
            _installRequested = true;
            Wake();
        }

        return Status;
    }

    public void Dispose()
    {
        _manager.StateChanged -= OnTunnelStateChanged;
        _heldPackage?.Dispose();
        _gate.Dispose();
        _wake.Dispose();
    }

    /// <summary>
    /// Settings are read from the current policy on every use, so a policy refresh affects the next
    /// interval, channel and grace period.
    /// </summary>
    private UpdatePolicy Settings => _tunnelPolicy.Current.Policy.Updates;

    private TimeSpan CheckInterval() => TimeSpan.FromHours(Settings.CheckIntervalHours);

    private static string LogFileName(string version) => $"update-{version}.log";

    /// <summary>
    /// One forced check: manifest download, verification against the build-time keys, and registry
    /// updates. A missing publication is NOT a failure; only real refusals back off and retry.
    /// </summary>
    private async Task CheckCoreAsync(CancellationToken cancellationToken)
    {
        // Refresh is failure-tolerant: a cached policy still rates the offer correctly.
        await _tunnelPolicy.RefreshAsync(cancellationToken).ConfigureAwait(false);
        var settings = Settings;

        var now = _time.GetUtcNow();
        _lastCheckStartedAt = now;
        SetActivity("checking");

        try
        {
            // Without embedded keys no manifest can be verified. The check fails with a backoff
            // and the current offer is dropped.
            if (_environment.Keys.Count == 0)
            {
                _offer = null;
                await CheckFailedAsync("update_key_missing",
                    "No update signing key is embedded in this build.", now, cancellationToken).ConfigureAwait(false);
                return;
            }

            var fetch = await _source.FetchManifestAsync(
                _environment.Platform, _environment.Architecture, settings.Channel, cancellationToken).ConfigureAwait(false);

            // This is recorded before the success test, so BuildStatus can show "notPublished"
            // only after the source explicitly reported that no version is published.
            _notPublished = fetch.NotPublished;

            if (fetch.NotPublished)
            {
                // Not an error: the distribution simply publishes no version yet.
                _offer = null;
                await CheckSucceededAsync(null, now, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (!fetch.Succeeded)
            {
                // Only an unsupported scheme gets its own code; every other fetch failure is
                // reported as unreachable.
                var code = fetch.Failure == UpdateFetchFailure.SchemeNotSupported
                    ? "update_not_supported"
                    : "update_source_unreachable";
                await CheckFailedAsync(code, fetch.Detail ?? fetch.Failure.ToString(), now, cancellationToken).ConfigureAwait(false);
                return;
            }

            var target = new UpdateTarget(
                _environment.Platform, _environment.Architecture, settings.Channel, _environment.InstalledVersion,
                _source.AllowedHosts);

            // The stored high-water mark goes into verification, so a manifest issued before the
            // newest one ever accepted is refused.
            var verification = UpdateManifestVerifier.Verify(
                fetch.Content!, _environment.Keys, target, _state.HighestIssuedAt, now);

            // The anti-replay high-water mark only ever grows with PROVEN authenticity.
            if (verification.Manifest is { } issued &&
                (_state.HighestIssuedAt is not { } previousIssuedAt || issued.IssuedAt > previousIssuedAt))
            {
                _state = _state with { HighestIssuedAt = issued.IssuedAt };
            }

            switch (verification.Rejection)
            {
                case UpdateManifestRejection.None:
                    await CheckSucceededAsync(verification.Manifest, now, cancellationToken).ConfigureAwait(false);
                    break;

                // The manifest is authentic but offers nothing newer for this installation. That
                // counts as a successful check without an offer, not as a refusal.
                case UpdateManifestRejection.NotNewer:
                    await CheckSucceededAsync(null, now, cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    _offer = null;
                    var code = verification.Rejection is UpdateManifestRejection.Expired or UpdateManifestRejection.NotYetValid
                        ? "update_manifest_expired"
                        : verification.Rejection is UpdateManifestRejection.RolledBack
                            ? "update_manifest_rolled_back"
                            : "update_manifest_invalid";
                    await CheckFailedAsync(code, $"Manifest refused: {verification.Rejection}.", now, cancellationToken).ConfigureAwait(false);
                    break;
            }
        }
        finally
        {
            SetActivity(null);
        }
    }

    /// <summary>
    /// Records a successful check (with or without offer): the offer registry (and with it the
    /// wait anchor of a mandatory update), success timestamps and the backoff reset.
    /// Idempotency lives in the registry: a new offer version resets the install state (an older
    /// attempt belongs to the previous offer); a running wait anchor is kept.
    /// </summary>
    private async Task CheckSucceededAsync(UpdateManifest? offer, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Not-offered succeeded checks (no publication, same version) are neither "up to date"
        // nor a new offer: checks stay silent unless the registry changes.
        var registry = _state with { LastCheckAt = now, LastSuccessAt = now, ConsecutiveCheckFailures = 0 };

        // A check without an offer resets the whole install state. "Up to date" is logged only
        // when an offer existed before, so repeated empty checks stay silent.
        if (offer is null)
        {
            if (_offer is not null || registry.OfferVersion is not null)
            {
                LogUpToDate(_logger, _environment.InstalledVersion.Text);
            }

            registry = registry with
            {
                OfferVersion = null,
                OfferFirstSeenAt = null,
                FailedInstallations = 0,
                NextInstallAt = null,
                LastErrorCode = null,
            };
        }
        else if (!string.Equals(registry.OfferVersion, offer.Version.Text, StringComparison.Ordinal))
        {
            var mandatory = offer.IsMandatoryFor(_environment.InstalledVersion);
            LogOffered(_logger, offer.Version.Text, mandatory, offer.KeyId);

            registry = registry with
            {
                OfferVersion = offer.Version.Text,
                OfferFirstSeenAt = registry.OfferFirstSeenAt ?? now, // the anchor of the grace period
                FailedInstallations = 0,
                NextInstallAt = null,
                LastErrorCode = null,
            };
        }
        else if (registry.LastErrorCode is "update_source_unreachable" or "update_manifest_invalid"
                     or "update_manifest_expired" or "update_manifest_rolled_back" or "update_key_missing")
        {
            // The source is answering again: the check-failure status is past.
            registry = registry with { LastErrorCode = null };
        }

        _offer = offer;
        _state = registry;
        // The next check time uses a random factor in [0, 1) so that many clients do not all check
        // at the same moment.
        _nextCheckAt = now + UpdatePlanner.NextCheckDelay(CheckInterval(), _random());
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a check that could not complete (source unreachable, manifest refused): status
    /// visible for the UI, jittered backoff for the next attempt. No install results from that.
    /// </summary>
    private async Task CheckFailedAsync(string code, string detail, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Check failures back off on their own counter. Install counters and the current offer are
        // left unchanged, so an offer from an earlier check remains and can still be installed.
        var failures = _state.ConsecutiveCheckFailures + 1;
        _state = _state with { LastCheckAt = now, LastErrorCode = code, ConsecutiveCheckFailures = failures };
        _nextCheckAt = now + UpdatePlanner.RetryDelay(failures, CheckInterval());

        LogCheckFailed(_logger, code, detail, _nextCheckAt);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the plan rule: without an offer it only publishes the snapshot; a due installation (or
    /// one requested manually) runs under the single-flight rule, which the pipe command uses too.
    /// </summary>
    private async Task EvaluateCoreAsync(CancellationToken cancellationToken)
    {
        // While "installing", the installer owns the package and will stop the service. No second
        // install is planned and the offer is not retired.
        if (_offer is not { } offer || _activity == "installing")
        {
            Publish();
            return;
        }

        var now = _time.GetUtcNow();
        // An expired offer is dropped even if it is still waiting for its grace period. Setting
        // _nextCheckAt to now makes the next tick fetch a fresh manifest.
        if (now > offer.ExpiresAt)
        {
            // The offer has expired: retire it and check again right away.
            _offer = null;
            _nextCheckAt = now;
            Publish();
            return;
        }

        var plan = Plan(offer, now);
        // An install is due only when the plan says so and no install backoff is running. A manual
        // request bypasses both conditions.
        var dueNow = plan.InstallNow && (_state.NextInstallAt is not { } retryAt || now >= retryAt);

        if (!_installRequested && !dueNow)
        {
            Publish(); // a new deadline or a remaining grace period: tell the UI
            return;
        }

        // The request is consumed before the attempt, so a failed install is not repeated every
        // tick. The retry then follows NextInstallAt.
        _installRequested = false;
        await InstallCoreAsync(offer, plan, cancellationToken).ConfigureAwait(false);
    }

    private UpdatePlan Plan(UpdateManifest offer, DateTimeOffset now)
    {
        var settings = Settings;
        return UpdatePlanner.Plan(
            offer.IsMandatoryFor(_environment.InstalledVersion),
            _state.OfferFirstSeenAt ?? now,
            _manager.Snapshot.HasActiveTunnel,
            TimeSpan.FromMinutes(settings.MandatoryNoticeMinutes),
            TimeSpan.FromHours(settings.DeferHours),
            now);
    }

    /// <summary>
    /// Downloads, verifies and hands over the offer.
    ///
    /// Package contract: the bytes must match the manifest's size and hash and the expected version
    /// and UpgradeCode, and the Authenticode signature must hold. Any violation erases the package and
    /// leaves the installed version untouched. Only then does the tunnel disconnect (AFTER the check,
    /// so a refused package does not cost a connection) and the installer run; the attempt is
    /// persisted BEFORE the start, because the upgrade stops this service. If the launch fails the
    /// tunnel is connected again immediately and the attempt is cleared.
    /// </summary>
    private async Task InstallCoreAsync(UpdateManifest offer, UpdatePlan plan, CancellationToken cancellationToken)
    {
        // Without a recorded UpgradeCode the package cannot be matched to the installed product,
        // so nothing is downloaded.
        if (_environment.InstalledUpgradeCode is not { } upgradeCode)
        {
            await InstallFailedAsync("update_product_unknown",
                "The installed product has no recorded UpgradeCode (not installed by its MSI).", cancellationToken).ConfigureAwait(false);
            return;
        }

        SetActivity("downloading");
        OpenedPackage? package = null;

        try
        {
            // Leftovers from earlier attempts are removed before the new download, so at most the
            // current package stays on disk.
            CleanPackages(); // abandoned packages of previous attempts are erased, not accumulated

            var (openedPackage, fetch) = await _packages.DownloadAsync(offer, _http, _source.AllowedHosts, cancellationToken).ConfigureAwait(false);
            package = openedPackage;

            if (package is null)
            {
                await InstallFailedAsync("update_download_failed", fetch.Detail ?? fetch.Failure.ToString(), cancellationToken).ConfigureAwait(false);
                return;
            }

            var verification = _verifier.Verify(package,
                new PackageExpectations(offer.SizeBytes, offer.Sha256, offer.Version.CoreText, upgradeCode));
            if (!verification.IsValid)
            {
                // Any rejection other than size, hash, oversize or signature is reported as a
                // foreign package.
                var code = verification.Rejection switch
                {
                    PackageRejection.SizeMismatch or PackageRejection.DigestMismatch => "update_package_invalid",
                    PackageRejection.SignatureRefused => "update_signature_invalid",
                    _ => "update_package_foreign",
                };
                await InstallFailedAsync(code, verification.Detail ?? verification.Rejection.ToString(), cancellationToken).ConfigureAwait(false);
                return;
            }

            var signature = verification.Signature;
            if (signature.UnsignedAccepted)
            {
                LogUnsignedAccepted(_logger, offer.Version.Text);
            }
            else
            {
                LogPackageVerified(_logger, offer.Version.Text, signature.Signer ?? "-", signature.SigningTime);
            }

            if (signature.RevocationUnknown)
            {
                LogRevocationUnknown(_logger, offer.Version.Text);
            }

            // The disconnect comes after every package check, so a refused package never costs the
            // user a connection. It also comes before the attempt is recorded, so the saved
            // attempt always refers to a tunnel that was already cut.
            await DisconnectForInstallationAsync(plan, cancellationToken).ConfigureAwait(false);

            var now = _time.GetUtcNow();
            // The attempt is persisted before the launch because the upgrade stops this process.
            // On the next start, InitializeAsync compares AttemptVersion with the installed
            // version to decide between success and a failed installation.
            _state = _state with { AttemptVersion = offer.Version.Text, AttemptAt = now };
            await SaveAsync(cancellationToken).ConfigureAwait(false);

            var logPath = Path.Combine(_environment.LogsFolder, LogFileName(offer.Version.Text));
            var command = InstallerCommand.ForUpgrade(
                _environment.SystemDirectory, package.Path, logPath, _environment.AutoStartEnabled());

            int processId;
            try
            {
                processId = _launcher.Launch(command);
            }
            catch (Win32Exception ex)
            {
                // The attempt fields are cleared first because InstallFailedAsync saves _state.
                // Otherwise the next start would read a launch that never happened as a failed
                // installation and add a second failure.
                _state = _state with { AttemptVersion = null, AttemptAt = null };
                await InstallFailedAsync("update_launch_failed", $"The installer could not be started (error {ex.NativeErrorCode}).",
                    cancellationToken).ConfigureAwait(false);
                await ReconnectAfterFailedLaunchAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The verified package stays open in _heldPackage while the installer reads it.
            // Setting the local to null keeps the finally block from disposing it or cleaning the
            // package folder. A package held from an earlier launch is released here.
            _heldPackage?.Dispose();
            _heldPackage = package;
            package = null; // stays open while the installer reads it

            LogInstallerStarted(_logger, offer.Version.Text, processId, logPath);
            SetActivity("installing");
        }
        finally
        {
            // The local is non-null on every early return and on any exception. The downloaded
            // file is then closed and erased, and the activity is reset only if it is still
            // "downloading".
            if (package is not null)
            {
                package.Dispose();
                CleanPackages();
                if (_activity == "downloading")
                {
                    SetActivity(null);
                }
            }
        }
    }

    /// <summary>
    /// Remembers the active tunnel in the policy store and then cuts it — the new version connects
    /// it again after the installation.
    /// </summary>
    private async Task DisconnectForInstallationAsync(UpdatePlan plan, CancellationToken cancellationToken)
    {
        var snapshot = _manager.Snapshot;
        // Without an active tunnel nothing is recorded, and the new version has no tunnel to
        // reconnect.
        if (snapshot is not { HasActiveTunnel: true, ActiveTunnel: { } tunnel })
        {
            return;
        }

        // PendingConnect is written before the disconnect so that the new version, or
        // ReconnectAfterFailedLaunchAsync, knows which tunnel to bring back. If the process stops
        // after this line, the tunnel identifier is already saved.
        await _policyStore.UpdateStateAsync(current => current with { PendingConnect = tunnel },
            cancellationToken).ConfigureAwait(false);

        LogDisconnecting(_logger, tunnel, plan.Mandatory);
        try
        {
            await _manager.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelOperationException exception)
        {
            // A failed disconnect is logged; the installation goes ahead.
            LogDisconnectFailed(_logger, tunnel, exception.ErrorCode);
        }
    }

    /// <summary>
    /// The hand-over failed after the tunnel was cut (installer start): the client stays resident,
    /// so the cut tunnel is restored right away instead of waiting for another service restart.
    /// </summary>
    private async Task ReconnectAfterFailedLaunchAsync(CancellationToken cancellationToken)
    {
        string? pending = null;
        // The pending tunnel is read and cleared in one store update, so a single launch failure
        // reconnects at most once.
        await _policyStore.UpdateStateAsync(current =>
        {
            pending = current.PendingConnect;
            return pending is null ? current : current with { PendingConnect = null };
        }, cancellationToken).ConfigureAwait(false);

        // The reconnect is skipped when a tunnel is already active again, for example when the
        // disconnect failed and was only logged.
        if (pending is not null && !_manager.Snapshot.HasActiveTunnel)
        {
            try
            {
                await _manager.ConnectAsync(pending, cancellationToken).ConfigureAwait(false);
            }
            catch (TunnelOperationException exception)
            {
                LogDisconnectFailed(_logger, pending, exception.ErrorCode);
            }
        }
    }

    /// <summary>
    /// A handover attempt that installed nothing: visible error, applied backoff for the offer.
    /// The install-failure backoff counts against the next install attempt, never against the check schedule.
    /// </summary>
    private async Task InstallFailedAsync(string code, string detail, CancellationToken cancellationToken)
    {
        var failed = _state.FailedInstallations + 1;
        // The delay grows with the failure count of this offer and is measured from now, not from
        // the check schedule.
        var retryAt = _time.GetUtcNow() + UpdatePlanner.InstallRetryDelay(failed, CheckInterval());

        _state = _state with { FailedInstallations = failed, NextInstallAt = retryAt, LastErrorCode = code };

        LogInstallRefused(_logger, _offer?.Version.Text ?? "-", code, detail, retryAt);
        SetActivity(null);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort cleanup of abandoned/stale temp files. A failure here (file locked by Installer,
    /// folder deleted) must never break the update path.
    /// </summary>
    private void CleanPackages()
    {
        try
        {
            _packages.Clean();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogCleanFailed(_logger, exception.GetType().Name);
        }
    }

    /// <summary>
    /// Persists the state; a write failure is logged and swallowed: the default state on the
    /// next start only means one extra (verified) check.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _stateStore.WriteAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogStateUnwritable(_logger, exception.GetType().Name);
        }

        Publish();
    }

    private void SetActivity(string? activity)
    {
        _activity = activity;
        Publish();
    }

    private void Publish()
    {
        var snapshot = BuildStatus();
        // Exchange returns the previous snapshot, so Changed fires only when the new snapshot
        // differs from it under UpdateStatus's equality. Readers of Status never see a half-built
        // object, because the whole snapshot is swapped in one step.
        if (Interlocked.Exchange(ref _status, snapshot) != snapshot)
        {
            Changed?.Invoke(this, snapshot);
        }
    }

    private UpdateStatus BuildStatus()
    {
        var offer = _offer;
        var now = _time.GetUtcNow();
        var plan = offer is null ? null : Plan(offer, now);

        // The state distinguishes the UI messages (checking, failed, not published, up to date,
        // update available, an update is being installed) in a single field.
        var state = _activity ?? (offer is not null
            ? "available"
            : _state.LastErrorCode is not null
                ? "failed"
                : _notPublished
                    ? "notPublished"
                    : _state.LastSuccessAt is not null
                        ? "upToDate"
                        : "unknown");

        // InstallDeadline is the latest time the install may happen — grace period OR an active
        // backoff after a failed attempt, whichever is later. NextInstallAt is the current wait.
        DateTimeOffset? deadline = plan?.Deadline;
        // The published deadline is the later of the planned deadline and an active install
        // backoff. For example, with a grace period ending at 12:00 and a retry not before 14:00,
        // the UI shows 14:00.
        if (deadline is { } computedGraceOrRetryDeadline &&
            _state.NextInstallAt is { } nextInstallNotBefore && nextInstallNotBefore > computedGraceOrRetryDeadline)
        {
            deadline = nextInstallNotBefore;
        }

        var status = new UpdateStatus
        {
            State = state,
            InstalledVersion = _environment.InstalledVersion.Text.Split('+')[0],
            Channel = Settings.Channel,
            AvailableVersion = offer?.Version.Text,
            Mandatory = plan?.Mandatory ?? false,
            InstallDeadline = deadline,
            ReleaseNotesUrl = offer?.ReleaseNotesUrl?.AbsoluteUri,
            LastCheckAt = _state.LastCheckAt,
            LastSuccessAt = _state.LastSuccessAt,
            ErrorCode = _state.LastErrorCode,
        };

        // With an offer, the next attempt is a running backoff, otherwise now if the install is
        // due, otherwise the plan deadline. Without an offer it is the next check, or null before
        // any round has been planned.
        status = status with { NextAttemptAt = plan is not null
            ? _state.NextInstallAt is { } retryAt && retryAt > now
                ? retryAt
                : plan.InstallNow ? now : plan.Deadline
            : _nextCheckAt == DateTimeOffset.MinValue ? null : _nextCheckAt };

        return status;
    }

    private void Wake()
    {
        try
        {
            // _wake has a maximum count of one, so repeated wakes collapse into a single pending
            // signal. The catch covers a race between two callers releasing at the same time.
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // A wake-up is already pending — the next iteration catches up anyway.
        }
    }

    /// <summary>
    /// This handler runs on the tunnel manager's thread and only signals. The evaluation itself
    /// happens in the next tick under _gate.
    /// </summary>
    private void OnTunnelStateChanged(object? sender, ConnectionSnapshot snapshot)
    {
        // An update waiting for the tunnel to drop is evaluated again right away.
        if (_offer is not null && !snapshot.HasActiveTunnel)
        {
            Wake();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Update {Version} offered (mandatory: {Mandatory}, manifest key {KeyId}).")]
    private static partial void LogOffered(ILogger logger, string version, bool mandatory, string keyId);

    [LoggerMessage(Level = LogLevel.Information, Message = "The client is up to date ({Version}).")]
    private static partial void LogUpToDate(ILogger logger, string version);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Update check failed ({ErrorCode}): {Detail} Next attempt at {NextAttempt}.")]
    private static partial void LogCheckFailed(ILogger logger, string errorCode, string detail, DateTimeOffset nextAttempt);

    [LoggerMessage(Level = LogLevel.Error, Message = "Update {Version} not installed ({ErrorCode}): {Detail} The installer was not started. Next attempt at {NextAttempt}.")]
    private static partial void LogInstallRefused(ILogger logger, string version, string errorCode, string detail, DateTimeOffset nextAttempt);

    [LoggerMessage(Level = LogLevel.Information, Message = "Update package {Version} verified (signer {Signer}, timestamp {SigningTime}).")]
    private static partial void LogPackageVerified(ILogger logger, string version, string signer, DateTimeOffset? signingTime);

    [LoggerMessage(Level = LogLevel.Warning, Message = "DEVELOPMENT BUILD: the UNSIGNED update package {Version} is accepted (ZalvaRaAllowUnsignedUpdates). Never distribute this build.")]
    private static partial void LogUnsignedAccepted(ILogger logger, string version);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The revocation status of the signature of update {Version} could not be obtained (offline): accepted.")]
    private static partial void LogRevocationUnknown(ILogger logger, string version);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelId} disconnected for the update (mandatory: {Mandatory}); the new version connects it again.")]
    private static partial void LogDisconnecting(ILogger logger, string tunnelId, bool mandatory);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tunnel {TunnelId} could not be disconnected or connected again around the update ({ErrorCode}).")]
    private static partial void LogDisconnectFailed(ILogger logger, string tunnelId, string errorCode);

    [LoggerMessage(Level = LogLevel.Information, Message = "Installer of update {Version} started (process {ProcessId}, log {LogPath}); the service will stop and restart in the new version.")]
    private static partial void LogInstallerStarted(ILogger logger, string version, int processId, string logPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "The client was updated to {Version}.")]
    private static partial void LogUpdated(ILogger logger, string version);

    [LoggerMessage(Level = LogLevel.Error, Message = "The installation of update {Version} failed: version {Installed} is still installed (log {LogPath}). Next attempt at {NextAttempt}.")]
    private static partial void LogInstallFailed(ILogger logger, string version, string installed, string logPath, DateTimeOffset nextAttempt);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Old update packages could not be deleted ({ExceptionType}).")]
    private static partial void LogCleanFailed(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Error, Message = "The update state cannot be written ({ExceptionType}).")]
    private static partial void LogStateUnwritable(ILogger logger, string exceptionType);
}
