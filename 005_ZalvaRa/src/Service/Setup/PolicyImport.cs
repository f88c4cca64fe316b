using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// <c>ZalvaRaService /import-policy</c>: valida y escribe un documento de política del servicio
/// y su ancla de confianza. Una política pasa siempre por <see cref="PolicyResolver.Resolve"/>
/// antes de escribirse. Un ancla ya fijada no cambia con una importación: solo la sustituye una
/// renovación firmada por una llave del ancla actual o de fábrica. Cada política aceptada avanza
/// el último serial aceptado.
/// </summary>
public sealed partial class PolicyImport
{
    /// <summary>Interruptor literal: <c>ZalvaRaService /import-policy</c>.</summary>
    public const string Switch = "/import-policy";

    /// <summary>La política (<c>policy.json</c> o <c>policy.jwt</c>) que aplicar.</summary>
    public const string FileOption = "--file";

    /// <summary>Llaves P-256 (SPKI base64 separadas por «;») que verifican la política.</summary>
    public const string PublicKeyOption = "--public-key";

    /// <summary>Bandera: el ancla exige que cada política esté firmada.</summary>
    public const string RequireSignatureOption = "--require-signature";

    /// <summary>Dirección HTTPS de la política compartida.</summary>
    public const string UrlOption = "--url";

    // Códigos de salida propios del interruptor. Los de la ruta de origen (10-14, 25-26) y el del
    // almacén (17) son los mismos que en la importación de configuración.
    public const int Success = 0;
    public const int Usage = 2;
    public const int PolicyInvalid = 30;
    public const int PolicySignatureInvalid = 31;
    public const int PolicyExpired = 32;
    public const int PolicyRolledBack = 33;
    public const int TrustInvalid = 34;
    public const int TrustLocked = 35;
    public const int TrustRenewalInvalid = 36;

    private readonly IPolicyStore _store;
    private readonly ConfigImportFiles _files;
    private readonly Func<CancellationToken, Task> _prepareStore;
    private readonly TimeProvider _time;
    private readonly ILogger<PolicyImport> _logger;

    public PolicyImport(IPolicyStore store, ConfigImportFiles files, Func<CancellationToken, Task> prepareStore,
        TimeProvider time, ILogger<PolicyImport> logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(prepareStore);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store; _files = files; _prepareStore = prepareStore; _time = time; _logger = logger;
    }

    /// <summary>El primer argumento pide la importación de política.</summary>
    public static bool IsRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Count >= 1 && string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parser estricto: cada opción solo una vez, con un valor no vacío y sin comillas, y al menos
    /// una opción. Solo lógica pura, sin E/S.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out PolicyImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(args);
        options = null!;
        string? file = null, publicKey = null, url = null;
        var requireSignature = false;
        for (var i = 1; i < args.Count; i++)
        {
            var argument = args[i];
            if (string.Equals(argument, RequireSignatureOption, StringComparison.OrdinalIgnoreCase))
            {
                // A second --require-signature is refused like any other repeated option.
                if (requireSignature) return false;
                requireSignature = true;
                continue;
            }
            // Every option other than the flag takes the next argument as its value. A missing,
            // blank or quoted value rejects the whole command line, so a value is never read as an
            // option name.
            if (i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]) || args[i + 1].Contains('"', StringComparison.Ordinal)) return false;
            var value = args[++i];
            // An unknown option, a repeat, or a --file value that is not a plausible path all fall
            // through to the final else and fail the parse.
            if (string.Equals(argument, FileOption, StringComparison.OrdinalIgnoreCase) && file is null && ConfigImport.IsPlausiblePath(value)) file = value;
            else if (string.Equals(argument, PublicKeyOption, StringComparison.OrdinalIgnoreCase) && publicKey is null) publicKey = value;
            else if (string.Equals(argument, UrlOption, StringComparison.OrdinalIgnoreCase) && url is null) url = value;
            else return false;
        }
        // A bare switch with no option at all counts as a usage error, not as a successful import
        // that does nothing.
        if (file is null && publicKey is null && url is null && !requireSignature) return false;
        options = new PolicyImportOptions(file, publicKey, requireSignature, url);
        return true;
    }

    /// <summary>
    /// Aplica la importación y devuelve el código de salida.
    /// </summary>
    public async Task<int> RunAsync(PolicyImportOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // 1) Ancla propuesta: llaves y dirección mal formadas se rechazan antes de tocar el disco.
        IReadOnlyList<PolicyTrustKey>? proposedKeys = null;
        if (options.PublicKeys is not null)
        {
            if (!PolicyTrustKey.TryParseList(options.PublicKeys, out var keys))
                return Fail(TrustInvalid, "trust_invalid", "POLICY_PUBLIC_KEY must hold base64 SubjectPublicKeyInfo P-256 keys separated by ';'.");
            proposedKeys = keys;
        }
        Uri? proposedUrl = null;
        if (options.Url is not null && !PolicyUrl.TryParse(options.Url, out proposedUrl))
            return Fail(TrustInvalid, "trust_invalid", "POLICY_URL must be an absolute https:// address without user information, query string (never a token in the address: the policy is signed) nor fragment.");

        PolicyTrustDocument? stored = null;
        var storedIsCorrupt = false;
        // An unreadable stored anchor is not fatal here. It is passed on as storedIsCorrupt so
        // that TrustAnchorRule and the renewal path can decide what to do with it.
        try
        {
            stored = _store.ReadTrustDocument();
        }
        catch (InvalidDataException)
        {
            storedIsCorrupt = true;
        }

        SourceFileReadResult? file = null;
        if (options.File is not null)
        {
            // Network paths are refused even when they look like full local paths, because the
            // protection check below relies on local folder ACLs.
            if (!ConfigImport.IsAcceptedSourcePath(options.File) || _files.IsNetworkPath(options.File))
                return Fail(ConfigImport.SourceRejected, "source_rejected", "The policy path must be a full local path on a drive letter.");
            // 16384 is the largest policy size accepted. A larger file fails with the source error
            // code from SourceExitCode.
            file = _files.Read(options.File, 16384);
            if (!file.Succeeded)
                return Fail(SourceExitCode(file.Error!), file.Error!, "The policy file cannot be used.");

            // Una renovación del ancla no es una política: se atiende aparte y no se comprueba
            // nada más de esta importación.
            if (TrustRenewal.IsRenewalToken(file.Content))
                return await RenewAsync(options, file.Content, stored, storedIsCorrupt, cancellationToken).ConfigureAwait(false);
        }

        // This runs after the renewal branch, so a renewal token never reaches the rule that locks
        // an existing anchor. locked is non-null when the proposal would change an anchor that is
        // already fixed.
        var proposedDocument = TrustAnchorRule.Decide(stored, storedIsCorrupt, proposedKeys, options.RequireSignature, proposedUrl, out var locked);
        if (locked is not null)
            return Fail(TrustLocked, "trust_locked", "This device already has a policy trust anchor (keys, signature requirement, address): an installation never changes it. Replace it with a renewal signed by a key of the current anchor (zalvara policy trust-sign), given with POLICY.");

        // 2) Ancla candidata: la propuesta o, si no hay, la guardada, más las llaves de fábrica
        //    que aún no tenga.
        PolicyTrustSettings candidate;
        try
        {
            // If nothing is proposed, the stored anchor is used. The built-in keys are added after
            // it, and a KeyId already present is not added twice, so the anchor's own key wins
            // over a built-in key with the same KeyId.
            var anchor = proposedDocument ?? stored;
            var usable = anchor is null ? PolicyTrustSettings.None : FilePolicyStore.ToSettings(anchor);
            var merged = usable.Keys.ToList();
            merged.AddRange(_store.BuiltInKeys.Where(key => !merged.Exists(existing => existing.KeyId == key.KeyId)));
            candidate = usable with { Keys = merged };
        }
        catch (InvalidDataException ex)
        {
            return Fail(TrustInvalid, "trust_invalid", ex.Message);
        }
        // A URL with no keys at all, not even built-in ones, is refused, because a remote policy
        // must always be verifiable by a signature.
        if (candidate.PolicyUrl is not null && candidate.Keys.Count == 0)
            return Fail(TrustInvalid, "trust_invalid", "POLICY_URL requires POLICY_PUBLIC_KEY: a remote policy must be signed (TLS alone does not let the web host dictate the policy).");

        byte[]? policyContent = null;
        var plainJwt = false;
        long? accepted = null;
        // options.File is checked together with file so the compiler knows file is non-null. When
        // only the trust options are given, this whole block is skipped and only the anchor is
        // written.
        if (options.File is not null && file is not null)
        {
            policyContent = file.Content;
            plainJwt = PolicyJwt.LooksLikeToken(policyContent);

            PolicyStateRecord state;
            // A corrupt state file stops the import. Treating it as empty would reset
            // LastAcceptedSerial and let an older policy pass the rollback check.
            try { state = _store.ReadState(); }
            catch (InvalidDataException ex) { return Fail(ConfigImport.StoreFailed, "store_failed", ex.Message + " Repair policy\\state.json first."); }

            // Se verifica el fichero dado; la dirección remota no interviene aquí.
            var result = PolicyResolver.Resolve(candidate with { PolicyUrl = null }, policyContent, null, state.LastAcceptedSerial, _time.GetUtcNow(), null);
            if (result.Error is not null)
                return Fail(PolicyExitCode(result.Error), result.Error, result.Detail ?? "The policy is not valid.");

            // Salvo un token con llaves de confianza, el fichero debe estar en una carpeta que
            // solo SYSTEM y los administradores pueden cambiar.
            if (!(plainJwt && candidate.Keys.Count > 0))
            {
                var why = _files.CheckProtection(options.File, file);
                if (why is not null)
                {
                    LogUntrustedHelp(_logger);
                    return Fail(ConfigImport.SourceUntrusted, "source_untrusted", why + " Put the file in a folder that only SYSTEM and Administrators can change, or sign the policy.");
                }
            }
            // Policy is non-null here because Resolve returned no error.
            accepted = result.Policy!.Serial;
            LogPolicyChecked(_logger, plainJwt ? "signed" : "plain", accepted);
        }

        // 3) Todo verificado → escribir: primero el ancla propuesta y después la política
        //    (guardando esta primero quedaría, entre los dos pasos, un documento verificado por
        //    un ancla nueva junto al ancla vieja).
        try
        {
            // The store is prepared only after every check has passed, so a rejected import never
            // creates or touches the store.
            await _prepareStore(cancellationToken).ConfigureAwait(false);
            if (proposedDocument is not null)
            {
                await _store.WriteTrustAsync(proposedDocument, cancellationToken).ConfigureAwait(false);
                // Only the newly proposed key ids are listed. The count, though, comes from the
                // written document.
                var keyIds = string.Join(", ", (proposedKeys ?? Array.Empty<PolicyTrustKey>()).Select(key => key.KeyId));
                LogTrustWritten(_logger,
                    proposedDocument.Keys.Count,
                    keyIds.Length == 0 ? "-" : keyIds,
                    proposedDocument.RequireSignature,
                    proposedUrl is null ? "-" : PolicyUrl.ForLog(proposedUrl));
            }
            if (policyContent is not null)
            {
                await _store.WriteLocalAsync(policyContent, plainJwt, cancellationToken).ConfigureAwait(false);
                // Written only after the local policy, so a failed write never advances the serial
                // past a policy that is not on disk.
                if (accepted is { } value)
                {
                    // Contador monotónico: el serial aceptado guardado nunca retrocede.
                    await _store.UpdateStateAsync(current =>
                        current.LastAcceptedSerial is { } seen && seen >= value ? current : current with { LastAcceptedSerial = value }, cancellationToken).ConfigureAwait(false);
                }
                LogPolicyWritten(_logger, plainJwt ? "policy.jwt" : "policy.json");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception or InvalidDataException)
        {
            return Fail(ConfigImport.StoreFailed, "store_failed", "The policy could not be written (" + ex.GetType().Name + ").");
        }
        return Success;
    }

    /// <summary>
    /// Renovación del ancla de confianza. La verifican las llaves del ancla guardada y las de
    /// fábrica; debe sustituir exactamente al ancla actual (o, si esta es ilegible, llevar
    /// replaces=corrupt y una firma de fábrica) y traer un serial mayor que el actual.
    /// </summary>
    private async Task<int> RenewAsync(PolicyImportOptions options, byte[] token, PolicyTrustDocument? stored, bool storedIsCorrupt, CancellationToken cancellationToken)
    {
        // A renewal must not be mixed with options that would change the anchor outside the
        // signature.
        if (options.PublicKeys is not null || options.Url is not null || options.RequireSignature)
            return Fail(TrustRenewalInvalid, "trust_renewal_invalid", "A trust renewal (POLICY) comes alone: POLICY_PUBLIC_KEY, POLICY_URL and POLICY_REQUIRE_SIGNATURE are refused with it.");

        var current = new List<PolicyTrustKey>();
        if (stored is not null)
        {
            try
            {
                current.AddRange(FilePolicyStore.ToSettings(stored).Keys);
            }
            catch (InvalidDataException)
            {
                // Con un documento guardado ilegible deciden las llaves de fábrica.
            }
        }
        // The built-in keys are added after the stored keys, skipping any KeyId already present.
        // They always count as signers, which is what lets a corrupt anchor be repaired.
        current.AddRange(_store.BuiltInKeys.Where(key => current.All(existing => existing.KeyId != key.KeyId)));

        // The token is checked as ASCII text. Verify compares its time against the current UTC
        // time.
        var renewal = TrustRenewal.Verify(Encoding.ASCII.GetString(token), current, _time.GetUtcNow());
        if (!renewal.Succeeded)
            return Fail(TrustRenewalInvalid, "trust_renewal_invalid", $"{renewal.Error}: {renewal.Detail}");
        var content = renewal.Content!;

        if (storedIsCorrupt)
        {
            // Un ancla ilegible solo la repara una renovación replaces=corrupt firmada por una
            // llave de fábrica.
            var factory = _store.BuiltInKeys.Any(key => key.KeyId == renewal.KeyId);
            if (content.Replaces != "corrupt" || !factory)
                return Fail(TrustRenewalInvalid, "trust_renewal_invalid", "The anchor of this device is unreadable: only a renewal with replaces=corrupt signed by a key built into the service repairs it.");
        }
        else
        {
            string fingerprint;
            // With no stored anchor, the fingerprint is taken over empty keys, no signature
            // requirement, and no URL or serial. So a renewal can also install a first anchor, as
            // long as it names that empty fingerprint.
            try { fingerprint = TrustAnchorFingerprint.Of(stored?.Keys ?? Array.Empty<string>(), stored?.RequireSignature ?? false, stored?.PolicyUrl, stored?.Serial); }
            catch (FormatException) { return Fail(TrustRenewalInvalid, "trust_renewal_invalid", "The current anchor cannot be fingerprinted."); }
            // Matching the fingerprint ties the renewal to this exact anchor, so a renewal made
            // for another anchor or another device cannot be applied here.
            if (!string.Equals(content.Replaces, fingerprint, StringComparison.Ordinal))
                return Fail(TrustRenewalInvalid, "trust_renewal_invalid", $"The renewal replaces another anchor ({content.Replaces}); the anchor of this device is {fingerprint}.");
        }

        // A stored anchor with no serial accepts any renewal serial. Otherwise the serial must go
        // strictly up, for example from 4 to 5, so an old renewal cannot be replayed.
        if (stored?.Serial is { } stale && content.Serial <= stale)
            return Fail(TrustRenewalInvalid, "trust_renewal_invalid", $"The renewal serial {content.Serial} is not higher than the serial {stale} of the current anchor.");

        try
        {
            await _prepareStore(cancellationToken).ConfigureAwait(false);
            await _store.WriteTrustAsync(new PolicyTrustDocument
            {
                Keys = content.Keys,
                RequireSignature = content.RequireSignature,
                PolicyUrl = content.PolicyUrl,
                Serial = content.Serial
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception)
        {
            return Fail(ConfigImport.StoreFailed, "store_failed", "The trust anchor could not be written (" + ex.GetType().Name + ").");
        }
        LogTrustRenewed(_logger, content.Serial, renewal.KeyId ?? "-", content.Keys.Count);
        return Success;
    }

    /// <summary>Códigos de la comprobación de la ruta de origen.</summary>
    private static int SourceExitCode(string error) => error switch
    {
        "source_not_found" => ConfigImport.SourceNotFound,
        "source_reparse_point" => ConfigImport.SourceReparsePoint,
        "source_too_large" => ConfigImport.SourceTooLarge,
        "source_untrusted" => ConfigImport.SourceUntrusted,
        "source_access_denied" => ConfigImport.SourceAccessDenied,
        _ => ConfigImport.SourceUnreadable
    };

    /// <summary>
    /// Maps resolver error codes to exit codes. Any unlisted error becomes PolicyInvalid (30).
    /// </summary>
    private static int PolicyExitCode(string error) => error switch
    {
        "policy_signature_invalid" => PolicySignatureInvalid,
        "policy_expired" => PolicyExpired,
        "policy_rolled_back" => PolicyRolledBack,
        _ => PolicyInvalid
    };

    /// <summary>
    /// Logs the failure and returns the same code, so every failing path leaves a log line carrying
    /// its exit code.
    /// </summary>
    private int Fail(int exitCode, string errorCode, string reason)
    {
        LogFailed(_logger, errorCode, exitCode, reason);
        return exitCode;
    }

    // Registros estructurados (generador de origen).
    [LoggerMessage(Level = LogLevel.Information, Message = "Policy file checked ({Kind}, serial {Serial}).")]
    private static partial void LogPolicyChecked(ILogger logger, string kind, long? serial);

    [LoggerMessage(Level = LogLevel.Information, Message = "Policy trust written: {KeyCount} key(s) ({KeyIds}), signature required {RequireSignature}, address {Url}.")]
    private static partial void LogTrustWritten(ILogger logger, int keyCount, string keyIds, bool requireSignature, string url);

    [LoggerMessage(Level = LogLevel.Information, Message = "Local policy written ({FileName}).")]
    private static partial void LogPolicyWritten(ILogger logger, string fileName);

    [LoggerMessage(Level = LogLevel.Error, Message = "Copy the file to a folder that only SYSTEM and Administrators can change, for example: icacls <folder> /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" then icacls <file> /reset. A signed deployment package needs no protected folder.")]
    private static partial void LogUntrustedHelp(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Policy import failed: {ErrorCode} (exit code {ExitCode}). {Reason}")]
    private static partial void LogFailed(ILogger logger, string errorCode, int exitCode, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Policy trust anchor replaced by a renewal (serial {Serial}) endorsed by key {KeyId}: {KeyCount} trusted keys.")]
    private static partial void LogTrustRenewed(ILogger logger, long serial, string keyId, int keyCount);
}
