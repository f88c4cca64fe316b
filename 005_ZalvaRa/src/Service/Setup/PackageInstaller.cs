using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Implements the deployment package workflow: the read-only verification and the
/// transactional install.
/// </summary>
/// <remarks>
/// Creates an installer over the named tunnel store, the policy store, the key
/// generation used to derive the public key shown for an imported tunnel, the current
/// deployment keys, a clock and a logger.
/// </remarks>
public sealed partial class PackageInstaller(
    ILocalTunnelStore store,
    IPolicyStore policyStore,
    IKeyPairGenerator keys,
    Func<IReadOnlyList<DeploymentPrivateKey>> deploymentKeys,
    TimeProvider time,
    ILogger<PackageInstaller> logger,
    PackageTunnelRecord? packageTunnels = null)
{
    /// <summary>
    /// The largest extension of the expiry of the policy accepted by a
    /// package, in years from now. Extending is how a deployment renews
    /// itself before the policy expires; a later date is one of the
    /// weakenings refused.
    /// </summary>
    public const int MaxExpiryExtensionYears = 2;

    private readonly ILocalTunnelStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IPolicyStore _policyStore = policyStore ?? throw new ArgumentNullException(nameof(policyStore));
    private readonly IKeyPairGenerator _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    private readonly Func<IReadOnlyList<DeploymentPrivateKey>> _deploymentKeys =
        deploymentKeys ?? throw new ArgumentNullException(nameof(deploymentKeys));
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly ILogger<PackageInstaller> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly PackageTunnelRecord? _packageTunnels = packageTunnels;

    /// <summary>
    /// Records the names that identified each stored tunnel in its package,
    /// so the tunnels can be shown by what they are called instead of by their
    /// stored name. Each origin pairs the stored name of the tunnel with the
    /// display name of the package; the ids of the tunnels in the catalog go along.
    /// </summary>
    private async Task RecordPackageTunnelsAsync(List<StoredTunnel> stored)
    {
        if (_packageTunnels is null)
        {
            return;
        }

        try
        {
            var catalog = new TunnelCatalog(_store);
            // The catalog is listed after storing, so the ids include the tunnels just written as
            // well as any already present.
            var entries = await catalog.ListAsync(CancellationToken.None).ConfigureAwait(false);
            await _packageTunnels.AddAsync(
                stored.Select(tunnel => new PackageTunnelOrigin(
                        tunnel.Configuration.Name, tunnel.Configuration.EffectiveDisplayName))
                    .ToList(),
                entries.Select(entry => entry.Id).ToList(),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException)
        {
            // Logged and swallowed: the tunnels then show their stored names.
            LogRecordFailed(_logger, error.GetType().Name, error.HResult);
        }
    }

    /// <summary>
    /// Restores the policy file to <paramref name="previous"/>: the bytes it had,
    /// or its absence when it had none. True when that succeeded; false when
    /// restoring failed, which is logged.
    /// </summary>
    private async Task<bool> RestorePolicyAsync(byte[]? previous)
    {
        try
        {
            if (previous is null)
            {
                await _policyStore.DeleteLocalAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                // A policy file that starts with '{' is written back as unsigned and any other
                // content as a signed token. This mirrors the flag passed when installing, so the
                // restored file reads the way it was written.
                var previousSignature = !(previous.Length >= 1 && previous[0] == (byte)'{');
                await _policyStore.WriteLocalAsync(previous, previousSignature, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            return true;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException
                or Win32Exception || error is InvalidOperationException or ArgumentException)
        {
            LogStoreFailed(_logger, error.GetType().Name, error.HResult);
            return false;
        }
    }

    /// <summary>
    /// Verifies a package without changing anything on this computer. The outcome
    /// carries the resulting rule set, the locks in force and the public keys of
    /// the tunnels, so that the application can ask for the confirmation.
    /// </summary>
    public PackageInstallResult Verify(string package, bool allowUnsigned)
    {
        var read = Read(package, allowUnsigned);
        if (!read.Succeeded)
        {
            return PackageInstallResult.Fail(read.Error!, read.Detail, read.Issues);
        }

        // The content is disposed when verifying ends; the report copies what it needs first.
        using var content = read.Content!;
        var report = Report(content, stored: null, installed: false);
        return new PackageInstallResult(report, null, null, [], null);
    }

    /// <summary>
    /// Whether a deployment configuration is in place: a package or a policy was accepted before.
    /// </summary>
    public bool IsConfigured() => _policyStore.ReadState().LastAcceptedSerial is not null;

    /// <summary>
    /// Verifies and installs a package: its tunnels are stored and its policy becomes the local
    /// policy, or nothing changes. A package older than the one accepted is refused, and with
    /// <paramref name="requireNewer"/> one of the same serial too; an unsigned package needs a
    /// protected source (<paramref name="checkSource"/>); a <paramref name="guard"/> refuses what
    /// would weaken the policy it holds.
    /// </summary>
    /// <param name="prepareStore">Runs once every check passed, before anything is written.</param>
    /// <param name="checkSource">Why the source of an unsigned package is not protected, or null.</param>
    public async Task<PackageInstallResult> InstallAsync(
        string package, bool allowUnsigned, Func<CancellationToken, Task> prepareStore,
        CancellationToken cancellationToken, Func<string?>? checkSource = null, bool requireNewer = false,
        PackageInstallGuard? guard = null)
    {
        ArgumentNullException.ThrowIfNull(prepareStore);
        var read = Read(package, allowUnsigned);
        if (!read.Succeeded)
        {
            LogRefused(_logger, read.Error!, read.Detail);
            // The detail falls back to the error code, so the message is never empty.
            return PackageInstallResult.Fail(read.Error!, read.Detail ?? read.Error!, read.Issues);
        }

        using var content = read.Content!;
        var refusal = await RefusalAsync(content, checkSource, requireNewer, guard, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            LogRefused(_logger, refusal.Error!, refusal.Detail);
            // Even refusals carry the serial of the package.
            return refusal with { Serial = content.Serial };
        }

        if (!content.IsSigned)
        {
            LogUnsignedAccepted(_logger, content.TokenId ?? "-");
        }

        byte[]? previous = null;
        TunnelImportTransaction? transaction = null;
        try
        {
            // Runs inside the try, so its failures are reported as a store failure. It runs before
            // the previous policy is read, so nothing is captured before the store is prepared.
            await prepareStore(cancellationToken).ConfigureAwait(false);
            previous = _policyStore.ReadLocal();
            transaction = await new TunnelImportWriter(_store)
                .StoreAsync(content.Tunnels.Select(tunnel => tunnel.Configuration).ToList(), cancellationToken)
                .ConfigureAwait(false);
            // A signed package keeps its verified token as the local policy; an unsigned one its
            // effective policy.
            await _policyStore.WriteLocalAsync(
                content.PolicyToken is { } token
                    ? Encoding.ASCII.GetBytes(token)
                    : TunnelPolicyParser.Serialize(content.EffectivePolicy()),
                content.PolicyToken is not null, cancellationToken).ConfigureAwait(false);
            // The recorded serial only ever rises. If the state already holds an equal or higher
            // serial, it is kept as it is; otherwise the serial of this package replaces it.
            await _policyStore.UpdateStateAsync(current =>
                current.LastAcceptedSerial is { } seen && seen >= content.Serial
                    ? current
                    : current with { LastAcceptedSerial = content.Serial }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception
                or InvalidDataException || error is InvalidOperationException or ArgumentException)
        {
            // A non-null transaction means the policy file was read before it, so a null previous
            // here means there was no policy file, and restoring it deletes the file. When the
            // failure came earlier, nothing of this install had been stored yet.
            if (transaction is not null)
            {
                // The rollback and the restore take no caller token, so a cancelled install still
                // undoes its writes completely.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                transaction.Dispose();
                await RestorePolicyAsync(previous).ConfigureAwait(false);
            }

            LogStoreFailed(_logger, error.GetType().Name, error.HResult);
            return PackageInstallResult.Fail(PackageInstallResult.StoreFailed,
                "The package could not be written to the protected data folder.", []) with { Serial = content.Serial };
        }

        using (transaction)
        {
            var stored = transaction.Stored;
            // A failure to record the tunnels is only logged; the install still succeeds.
            await RecordPackageTunnelsAsync(stored).ConfigureAwait(false);
            string? connectId = null;
            // Pairs stored[index] with content.Tunnels[index]. This relies on the writer returning
            // the stored tunnels in the order and number it was given; the report relies on the
            // same pairing.
            for (var index = 0; index < stored.Count; index++)
            {
                var tunnel = content.Tunnels[index];
                LogTunnel(_logger, stored[index].Configuration.EffectiveDisplayName, stored[index].Configuration.Name,
                    PublicKeyOf(tunnel.Configuration.Interface.PrivateKey) ?? "-", tunnel.Locked);
                if (tunnel.Connect)
                {
                    // The first tunnel marked for connecting wins; later ones are still stored but
                    // not connected.
                    connectId ??= stored[index].Configuration.Name;
                }
            }

            LogInstalled(_logger, content.TokenId ?? "-", content.Serial, content.SignerKeyId ?? "-", stored.Count);
            return new PackageInstallResult(Report(content, stored, installed: true), null, null, [], connectId)
            {
                Serial = content.Serial,
            };
        }
    }

    /// <summary>Why a package that reads is still not installed; null when nothing refuses it.</summary>
    private async Task<PackageInstallResult?> RefusalAsync(
        DeploymentContent content, Func<string?>? checkSource, bool requireNewer, PackageInstallGuard? guard,
        CancellationToken cancellationToken)
    {
        // Only unsigned packages are checked against their source, and only when a check is given.
        if (!content.IsSigned && checkSource?.Invoke() is { } untrusted)
        {
            return PackageInstallResult.Fail(PackageInstallResult.SourceUntrusted, untrusted, []);
        }

        PolicyStateRecord state;
        try
        {
            state = _policyStore.ReadState();
        }
        catch (InvalidDataException error)
        {
            // An unreadable policy state refuses the package instead of treating it as
            // unconfigured.
            return PackageInstallResult.Fail(PackageInstallResult.StoreFailed, error.Message, []);
        }

        // An older serial is always refused, guard or not. For example, with 7 accepted, serial 6
        // fails here. Serial 7 fails only with requireNewer or under a guard.
        if (state.LastAcceptedSerial is { } accepted && content.Serial < accepted)
        {
            return PackageInstallResult.Fail("deployment_rolled_back",
                "The serial of the package is older than the configuration in place.", []);
        }

        if (requireNewer && state.LastAcceptedSerial is { } applied && content.Serial == applied)
        {
            // An equal serial is reported as up to date rather than as a rollback.
            LogUpToDate(_logger, content.Serial, applied);
            return PackageInstallResult.Fail(PackageInstallResult.UpToDate, "The package is already in force.", []);
        }

        // Without a guard, no weakening checks run.
        return guard is not null
            && await CheckGuardAsync(content, state, guard, cancellationToken).ConfigureAwait(false) is { } weakening
            ? PackageInstallResult.Fail(PackageInstallResult.Restricted, weakening, [])
            : null;
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Deployment package {TokenId} installed (serial {Serial}, signed by {SignerKeyId}, {TunnelCount} tunnels).")]
    private static partial void LogInstalled(ILogger logger, string tokenId, long serial, string signerKeyId,
        int tunnelCount);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Package tunnel {DisplayName} stored (id {TunnelId}, public key {PublicKey}, locked {Locked}).")]
    private static partial void LogTunnel(ILogger logger, string displayName, string tunnelId, string publicKey,
        bool locked);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Unsigned deployment package {TokenId} accepted on explicit request (allow unsigned): its integrity is not verified.")]
    private static partial void LogUnsignedAccepted(ILogger logger, string tokenId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Deployment package refused ({ErrorCode}): {Detail}")]
    private static partial void LogRefused(ILogger logger, string errorCode, string? detail);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Writing the deployment package failed ({ExceptionType}, 0x{HResult:X8}); every change was undone.")]
    private static partial void LogStoreFailed(ILogger logger, string exceptionType, int hResult);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The record of the package tunnels could not be written ({ExceptionType}, 0x{HResult:X8}); they show their stored names.")]
    private static partial void LogRecordFailed(ILogger logger, string exceptionType, int hResult);
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Profile already up to date: published serial {Serial}, applied serial {Applied}.")]
    private static partial void LogUpToDate(ILogger logger, long serial, long applied);

    /// <summary>
    /// Why the package is not accepted: an origin other than the configuration
    /// in place, a serial that is not newer, a lock taken off, a rule widened,
    /// another option weakened or a locked tunnel replaced without its lock.
    /// Null when the package weakens nothing.
    /// </summary>
    private async Task<string?> CheckGuardAsync(
        DeploymentContent content, PolicyStateRecord state, PackageInstallGuard guard,
        CancellationToken cancellationToken)
    {
        // A package with no tunnel is refused only under a guard.
        if (content.Tunnels.Count == 0)
        {
            return "The package has no tunnel.";
        }

        var offered = content.EffectivePolicy();

        // A package that carries a policy token offers the policy of that token,
        // once it verifies; a token that does not verify is refused.
        if (content.PolicyToken is { } offeredToken)
        {
            // With a token, the guard judges the policy of the verified token and not the
            // effective policy of the package.
            var verified = PolicyJwt.Verify(offeredToken, _policyStore.ReadTrust().Keys, _time.GetUtcNow());
            if (!verified.Succeeded)
            {
                return "The policy token of the package cannot be verified.";
            }

            offered = verified.Policy;
        }

        // Once a configuration is in place, only its continuation is accepted.
        var local = _policyStore.ReadLocal();
        // Either a recorded serial or a local policy file counts as a configuration in place. Only
        // a first install skips the origin check.
        if (state.LastAcceptedSerial is not null || local is not null)
        {
            var origin = CheckSameOrigin(content, local);
            if (origin is not null)
            {
                return origin;
            }

            // Under a guard an equal serial is refused too, even without requireNewer.
            if (state.LastAcceptedSerial is { } accepted && content.Serial <= accepted)
            {
                return "The serial of the package is not newer than the configuration in place.";
            }
        }

        // The baseline is the policy held by the guard, not the local file.
        var current = guard.CurrentPolicy;

        foreach (var locked in current.LockedTunnels)
        {
            // A lock survives if the offered policy names it case-insensitively or by an
            // equivalent display name.
            if (!offered.LockedTunnels.Any(entry => string.Equals(entry, locked, StringComparison.OrdinalIgnoreCase)
                || TunnelDisplayName.AreSame(entry, locked)))
            {
                return "The package would remove a lock in force.";
            }
        }

        // Any audience other than "nobody" and "administrators" ranks widest (2). Moving a rule
        // from "administrators" (1) to any other value (2) is refused; narrowing it is always
        // allowed.
        foreach (var operation in TunnelOperations.All)
        {
            if (WidthOf(offered.AudienceOf(operation)) > WidthOf(current.AudienceOf(operation)))
            {
                return "The package would widen a rule of the policy in force.";
            }
        }

        var weakening = WeakeningOfOtherSettings(offered, current, _time.GetUtcNow());
        if (weakening is not null)
        {
            return weakening;
        }

        return await RefuseUnlockingReplacedTunnelAsync(content, offered, current, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The degrees of the options outside the authorization: the refresh, the
    /// updates, the installation, the simultaneity and the expiry of the policy.
    /// A package offers them at most in the degree in force.
    /// </summary>
    private static string? WeakeningOfOtherSettings(
        TunnelPolicy offered, TunnelPolicy current, DateTimeOffset now)
    {
        // Larger values mean a less frequent refresh or a later update. For example, a refresh of
        // 60 minutes raised to 120 is refused.
        if (offered.RefreshMinutes > current.RefreshMinutes)
        {
            return "The package would delay the refresh of the remote policy.";
        }

        if (!string.Equals(offered.Updates.Channel, current.Updates.Channel, StringComparison.Ordinal))
        {
            return "The package would change the update channel.";
        }

        if (offered.Updates.CheckIntervalHours > current.Updates.CheckIntervalHours
            || offered.Updates.DeferHours > current.Updates.DeferHours
            || offered.Updates.MandatoryNoticeMinutes > current.Updates.MandatoryNoticeMinutes)
        {
            return "The package would delay the updates.";
        }

        if (offered.Installation != current.Installation)
        {
            return "The package would change the installation options.";
        }

        if (offered.MultiSite && !current.MultiSite)
        {
            return "The package would allow several tunnels at the same time.";
        }

        // Removing an expiry is refused, but adding one where none is in force is accepted.
        if (current.ExpiresAt is not null && offered.ExpiresAt is null)
        {
            return "The package would remove the expiry of the policy.";
        }

        // Refused only when the offered expiry is both later than the one in force and more than
        // two years from now. For example, with one year left, 18 months is accepted and three
        // years is refused. An offered date beyond two years that is not later than the current
        // one passes.
        if (current.ExpiresAt is { } currentExpiry && offered.ExpiresAt is { } offeredExpiry
            && offeredExpiry > currentExpiry && offeredExpiry > now.AddYears(MaxExpiryExtensionYears))
        {
            return "The package would extend the expiry of the policy too far.";
        }

        return null;
    }

    /// <summary>
    /// A tunnel of the package whose stored namesake is locked in force does
    /// not go through when the package does not keep that lock with it. The
    /// check runs before any change, like the other refusals of the guard.
    /// </summary>
    private async Task<string?> RefuseUnlockingReplacedTunnelAsync(
        DeploymentContent content, TunnelPolicy offered, TunnelPolicy currentPolicy,
        CancellationToken cancellationToken)
    {
        var catalog = new TunnelCatalog(_store);
        var entries = await catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var tunnel in content.Tunnels)
        {
            var name = tunnel.Configuration.EffectiveDisplayName;
            // Only the first catalog entry with an equivalent display name is compared.
            var existing = entries.FirstOrDefault(entry =>
                TunnelDisplayName.AreSame(entry.DisplayName, name));
            // Refused when the package leaves the tunnel unlocked, or when its policy does not
            // lock the existing id or name, even if the tunnel itself is flagged locked.
            if (existing is not null && currentPolicy.IsLocked(existing.Id, existing.DisplayName)
                && (!tunnel.Locked || !offered.IsLocked(existing.Id, existing.DisplayName)))
            {
                return "The package would unlock a locked tunnel that it replaces.";
            }
        }

        return null;
    }

    /// <summary>
    /// What makes a package a continuation of the configuration in place:
    /// the same signer, a newer serial and the same issuer — the token takes
    /// its payload only after verifying against the trusted keys, so a package
    /// that does not verify is not one, however its bare serial compares.
    /// </summary>
    private string? CheckSameOrigin(DeploymentContent content, byte[]? local)
    {
        // Once configured, an unsigned package, or one without a policy token, never passes.
        if (!content.IsSigned || content.PolicyToken is null || local is null)
        {
            return "The package is not signed by the signer of the configuration in place.";
        }

        var keys = _policyStore.ReadTrust().Keys;
        var now = _time.GetUtcNow();
        // The local file is read as an ASCII token. An unsigned local policy does not verify, so
        // it is refused as another signer.
        var current = PolicyJwt.Verify(Encoding.ASCII.GetString(local), keys, now);
        if (!current.Succeeded || !string.Equals(current.KeyId, content.SignerKeyId, StringComparison.Ordinal))
        {
            return "The package is not signed by the signer of the configuration in place.";
        }

        // A current token without a serial sets no lower bound here.
        if (current.Policy.Serial is { } currentSerial && content.Serial <= currentSerial)
        {
            return "The serial of the package is not newer than the configuration in place.";
        }

        var offered = PolicyJwt.Verify(content.PolicyToken, keys, now);
        if (!offered.Succeeded || !string.Equals(current.Issuer, offered.Issuer, StringComparison.Ordinal))
        {
            return "The package does not have the issuer of the configuration in place.";
        }

        return null;
    }

    /// <summary>
    /// The order of the audiences from the most restrictive to the widest.
    /// </summary>
    private static int WidthOf(string audience) => audience switch
    {
        "nobody" => 0,
        "administrators" => 1,
        _ => 2,
    };
    private DeploymentReadResult Read(string package, bool allowUnsigned)
    {
        PolicyTrustSettings trust;
        try
        {
            trust = _policyStore.ReadTrust();
        }
        catch (InvalidDataException error)
        {
            // An unreadable trust setting is reported as an invalid signature, so the package is
            // refused.
            return DeploymentReadResult.Fail("deployment_signature_invalid", error.Message, null);
        }

        IReadOnlyList<DeploymentPrivateKey> privateKeys;
        try
        {
            privateKeys = _deploymentKeys();
        }
        catch (CryptographicException)
        {
            // Corrupt embedded keys refuse the package instead of throwing.
            return DeploymentReadResult.Fail("deployment_key_missing",
                "The deployment key embedded in this build is corrupt.", null);
        }

        try
        {
            return DeploymentPackage.Read(package, privateKeys, trust.Keys, trust.SignatureRequired,
                allowUnsigned, _time.GetUtcNow());
        }
        finally
        {
            // The keys are disposed after every read, whatever its outcome, so the delegate must
            // hand out keys that may be disposed after each call.
            foreach (var key in privateKeys)
            {
                key.Dispose();
            }
        }
    }

    /// <summary>
    /// Each tunnel must have at least one peer; only the first peer is reported. Without stored
    /// tunnels, the ids stay null.
    /// </summary>
    private PackageReport Report(DeploymentContent content, List<StoredTunnel>? stored, bool installed)
    {
        var policy = content.EffectivePolicy();
        return new PackageReport
        {
            Serial = content.Serial,
            IssuedAt = content.IssuedAt,
            ExpiresAt = content.ExpiresAt,
            Issuer = content.Issuer,
            TokenId = content.TokenId,
            IsSigned = content.IsSigned,
            SignerKeyId = content.SignerKeyId,
            Rules = TunnelOperations.All.ToDictionary(operation => operation, policy.AudienceOf, StringComparer.Ordinal),
            LockedTunnels = policy.LockedTunnels,
            Installed = installed,
            Tunnels = content.Tunnels.Select((tunnel, index) => new PackageTunnel
            {
                DisplayName = tunnel.Configuration.EffectiveDisplayName,
                Id = stored?[index].Configuration.Name,
                PublicKey = PublicKeyOf(tunnel.Configuration.Interface.PrivateKey),
                Addresses = tunnel.Configuration.Interface.Addresses,
                Endpoint = tunnel.Configuration.Peers[0].Endpoint,
                AllowedIps = tunnel.Configuration.Peers[0].AllowedIps,
                HasPresharedKey = tunnel.Configuration.Peers[0].PresharedKey is not null,
                Locked = tunnel.Locked,
                Connect = tunnel.Connect,
            }).ToList(),
        };
    }

    private string? PublicKeyOf(TunnelKey? privateKey)
    {
        if (privateKey is null)
        {
            return null;
        }

        try
        {
            // Where the native crypto library is missing or fails, no key is
            // shown, but the package must still be readable.
            using var publicKey = _keys.DerivePublicKey(privateKey);
            return publicKey.ToBase64String();
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException
                                          or CryptographicException)
        {
            // Any other failure is not caught and propagates to the caller.
            return null;
        }
    }
}
