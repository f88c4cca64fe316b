using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

using FluentValidation.Results;

using Microsoft.Extensions.Logging;

using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Tunnels;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Creates one tunnel from a <c>.conf</c> file (or installs a <b>deployment package</b>,
/// which can be a <c>.conf</c> with a fake extension) imported under
/// the data folder's maintenance lock (<c>/import-config "path" [--name "Name"] [--connect]
/// [--allow-unsigned]</c>): this is how tunnels are
/// installed in environments without Group Policy (standalone machines, Home).
/// </summary>
public sealed partial class ConfigImport
{
    /// <summary>The command-line switch that starts this flow.</summary>
    public const string Switch = "/import-config";

    /// <summary>The option that gives the display name (already validated by the caller).</summary>
    public const string NameOption = "--name";

    /// <summary>The option that connects the tunnel right after the installation.</summary>
    public const string ConnectOption = "--connect";

    /// <summary>The option that accepts an unsigned deployment package (CONFIG_ALLOW_UNSIGNED).</summary>
    public const string AllowUnsignedOption = "--allow-unsigned";

    /// <summary>The option that refuses a .conf and accepts only a deployment package next to the
    /// installer.</summary>
    public const string PackageOnlyOption = "--package-only";

    /// <summary>The option that keeps, under DPAPI (machine scope), the installation key handed
    /// to the service through the run-once ProgramData folder.</summary>
    public const string StoreInstallKeyOption = "--store-install-key";

    /// <summary>Maximum size of a .conf accepted for a direct import.</summary>
    public const int MaxFileLength = 65536;

    /// <summary>Read bound: a deployment package can carry several configurations.</summary>
    public const int MaxReadLength = 1_048_576;

    /// <summary>The import succeeded.</summary>
    public const int Success = 0;

    /// <summary>The command line is not valid.</summary>
    public const int Usage = 2;

    /// <summary>The caller is not LocalSystem.</summary>
    public const int NotLocalSystem = 3;

    /// <summary>The path is not absolute on a fixed local drive (network share, UNC…).</summary>
    public const int SourceRejected = 10;

    /// <summary>The file does not exist.</summary>
    public const int SourceNotFound = 11;

    /// <summary>The file is a NTFS link, which is refused before anything is read.</summary>
    public const int SourceReparsePoint = 12;

    /// <summary>The file is larger than the limits of the configuration contract.</summary>
    public const int SourceTooLarge = 13;

    /// <summary>The file could not be read.</summary>
    public const int SourceUnreadable = 14;

    /// <summary>The display name given with <see cref="NameOption"/> is not valid.</summary>
    public const int NameInvalid = 15;

    /// <summary>The .conf is not an accepted configuration by the core validation.</summary>
    public const int ConfigurationInvalid = 16;

    /// <summary>The local store rejected the write (IO or access).</summary>
    public const int StoreFailed = 17;

    /// <summary>The file is a known format that cannot become a .conf (signed token, deployment
    /// package protected by an installation key).</summary>
    public const int ContentRefused = 18;

    /// <summary>A deployment package could not be installed (log: deployment_invalid with the
    /// issue code of the package).</summary>
    public const int PackageInvalid = 19;

    /// <summary>A deployment package is protected and no installation key is available.</summary>
    public const int PackageKeyUnavailable = 20;

    /// <summary>A deployment package is protected and its key does not decrypt it.</summary>
    public const int PackageDecryptionFailed = 21;

    /// <summary>A deployment package has no signature valid for its embedded machine key.</summary>
    public const int PackageSignatureInvalid = 22;

    /// <summary>A deployment package has expired (strict clock).</summary>
    public const int PackageExpired = 23;

    /// <summary>A deployment package is stale (its serial is not newer than the installed one).</summary>
    public const int PackageRolledBack = 24;

    /// <summary>The file is readable but not inside a folder protected against changes by other
    /// users.</summary>
    public const int SourceUntrusted = 25;

    /// <summary>The file exists but access to it was denied.</summary>
    public const int SourceAccessDenied = 26;

    /// <summary>Placeholder id of a configuration that is not stored yet.</summary>
    private const string PendingId = "pending";
    private const string NameRule =
        "The display name must have 1 to 64 characters, without control or text direction "
      + "characters (set CONFIG_NAME).";

    private static readonly TunnelConfigurationValidator _validator = new();
    private static readonly Dictionary<int, string> _errorCodes = new()
    {
        [Usage] = "usage",
        [NotLocalSystem] = "not_local_system",
        [SourceRejected] = "source_rejected",
        [SourceNotFound] = "source_not_found",
        [SourceReparsePoint] = "source_reparse_point",
        [SourceTooLarge] = "source_too_large",
        [SourceUnreadable] = "source_unreadable",
        [NameInvalid] = "name_invalid",
        [ConfigurationInvalid] = "configuration_invalid",
        [StoreFailed] = "store_failed",
        [ContentRefused] = "content_refused",
        [PackageInvalid] = "deployment_invalid",
        [PackageKeyUnavailable] = "deployment_key_unavailable",
        [PackageDecryptionFailed] = "deployment_decryption_failed",
        [PackageSignatureInvalid] = "deployment_signature_invalid",
        [PackageExpired] = "deployment_expired",
        [PackageRolledBack] = "deployment_rolled_back",
        [SourceUntrusted] = "source_untrusted",
        [SourceAccessDenied] = "source_access_denied",
    };

    private readonly ILocalTunnelStore _store;
    private readonly IKeyPairGenerator _keys;
    private readonly PackageInstaller _packages;
    private readonly IPolicyStore _policyStore;
    private readonly ConfigImportFiles _files;
    private readonly Func<CancellationToken, Task> _prepareStore;
    private readonly Func<string, byte[], CancellationToken, Task>? _recordSource;
    private readonly Func<InstallKey, CancellationToken, Task>? _keepInstallKey;
    private readonly Func<string, bool> _isStagedCopy;
    private readonly Func<InstallKey, CancellationToken, Task>? _reportFailure;
    private readonly ILogger<ConfigImport> _logger;
    private readonly PackageTunnelRecord? _packageTunnels;

    /// <param name="store">Writes the configuration and reads the imported set.</param>
    /// <param name="keys">Derives the public key of each imported configuration for the log.</param>
    /// <param name="packages">Installs a deployment package.</param>
    /// <param name="policyStore">Receives the pending connection (<see cref="ConnectOption"/>).</param>
    /// <param name="files">File reads, trust and network probes.</param>
    /// <param name="prepareStore">Prepares the tunnel store directory: it is
    /// only needed when something is being written, and the caller holds
    /// the data folder's maintenance lock when it is invoked.</param>
    /// <param name="logger">Structured log of the contract (<c>imported | failed</c> with the
    /// HRESULT and the already redacted reason).</param>
    /// <param name="recordSource">Optional: keeps a protected private copy of a successfully read
    /// source file; when it fails, the import ends with <see cref="StoreFailed"/>
    /// (the import never continues past an unrecorded file).</param>
    /// <param name="keepInstallKey">Optional hook: a key the
    /// caller took from the run-once ProgramData folder is kept under DPAPI (machine scope) for
    /// the profile updates; a failed storage never blocks the installation (logged warning instead).</param>
    /// <param name="isStagedCopy">Optional hook: recognizes a key still staged as
    /// a run-once source of this fresh installation, so reading it never destroys it.</param>
    /// <param name="reportFailure">Optional hook: when the
    /// installation fails after consuming a staged key, the key is handed back so an authorized
    /// retry can reuse it.</param>
    /// <param name="packageTunnels">
    /// Optional: the record of the tunnels installed by a deployment package; a tunnel written by
    /// a .conf import is removed from it.
    /// </param>
    public ConfigImport(
        ILocalTunnelStore store,
        IKeyPairGenerator keys,
        PackageInstaller packages,
        IPolicyStore policyStore,
        ConfigImportFiles files,
        Func<CancellationToken, Task> prepareStore,
        ILogger<ConfigImport> logger,
        Func<string, byte[], CancellationToken, Task>? recordSource = null,
        Func<InstallKey, CancellationToken, Task>? keepInstallKey = null,
        Func<string, bool>? isStagedCopy = null,
        Func<InstallKey, CancellationToken, Task>? reportFailure = null,
        PackageTunnelRecord? packageTunnels = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(packages);
        ArgumentNullException.ThrowIfNull(policyStore);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(prepareStore);
        ArgumentNullException.ThrowIfNull(logger);

        _store = store;
        _keys = keys;
        _packages = packages;
        _policyStore = policyStore;
        _files = files;
        _prepareStore = prepareStore;
        _logger = logger;
        _recordSource = recordSource;
        _keepInstallKey = keepInstallKey;
        _isStagedCopy = isStagedCopy ?? (_ => false);
        _reportFailure = reportFailure;
        _packageTunnels = packageTunnels;
    }

    /// <summary>
    /// True when the possible <paramref name="args"/> (command line after the service switch)
    /// start with <see cref="Switch"/>. The switch is the first argument: the service never
    /// receives the path anywhere else.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The comparison ignores case, so "/IMPORT-CONFIG" also starts this flow.
        return args.Count >= 1 && string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Translates the command line into <see cref="ConfigImportOptions"/>. False when there is
    /// no valid path or an option is unknown or repeated: the caller ends with
    /// <see cref="Usage"/>. The display name value is not checked here: an invalid one is
    /// reported by <see cref="RunAsync"/> as <see cref="NameInvalid"/>.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out ConfigImportOptions? options)
    {
        ArgumentNullException.ThrowIfNull(args);

        options = null;
        string? path = null;
        string? name = null;
        bool connect = false;
        bool allowUnsigned = false;
        bool packageOnly = false;
        bool storeInstallKey = false;

        // Index 0 is the switch itself, checked by IsRequested, so parsing starts at 1.
        for (int index = 1; index < args.Count; index++)
        {
            string argument = args[index];

            if (string.Equals(argument, NameOption, StringComparison.OrdinalIgnoreCase))
            {
                // A repeated --name, a missing value, a blank value or a value containing a quote
                // makes the whole command line invalid.
                if (name is not null || index + 1 >= args.Count
                    || string.IsNullOrWhiteSpace(args[index + 1])
                    || args[index + 1].Contains('"', StringComparison.Ordinal))
                {
                    return false;
                }
                name = args[++index];
                continue;
            }

            if (string.Equals(argument, ConnectOption, StringComparison.OrdinalIgnoreCase))
            {
                if (connect)
                {
                    return false;
                }
                connect = true;
                continue;
            }

            if (string.Equals(argument, AllowUnsignedOption, StringComparison.OrdinalIgnoreCase))
            {
                if (allowUnsigned)
                {
                    return false;
                }
                allowUnsigned = true;
                continue;
            }

            if (string.Equals(argument, PackageOnlyOption, StringComparison.OrdinalIgnoreCase))
            {
                if (packageOnly)
                {
                    return false;
                }
                packageOnly = true;
                continue;
            }

            if (string.Equals(argument, StoreInstallKeyOption, StringComparison.OrdinalIgnoreCase))
            {
                if (storeInstallKey)
                {
                    return false;
                }
                storeInstallKey = true;
                continue;
            }

            // Any other dash token is treated as an unknown option, and a second path is refused,
            // so exactly one path is allowed.
            if (argument.StartsWith("-", StringComparison.Ordinal) || path is not null
                || !IsPlausiblePath(argument))
            {
                return false;
            }
            path = argument;
        }

        if (path is null)
        {
            return false;
        }

        options = new ConfigImportOptions(path, name, connect, allowUnsigned, packageOnly, storeInstallKey);
        return true;
    }

    /// <summary>True when the argument can be a file path (not blank, no quote, no trailing
    /// backslash). The stricter check is <see cref="IsAcceptedSourcePath"/>: a path it refuses
    /// ends with exit code 10.</summary>
    public static bool IsPlausiblePath(string path)
        => !string.IsNullOrWhiteSpace(path)
            && !path.Contains('"', StringComparison.Ordinal)
            && !path.EndsWith('\\');

    /// <summary>
    /// True when the path is an absolute path on a fixed local drive: a drive letter followed by
    /// a colon and a single backslash, without device paths, streams, wildcards or a relative
    /// shape. <see cref="IsPlausiblePath"/> accepts the larger set the caller can relay on.
    /// </summary>
    public static bool IsAcceptedSourcePath(string path)
    {
        // Only "X:\" followed by at least one more character passes: the colon check starting at
        // index 2 refuses an alternate data stream ("C:\a.conf:s") and any second drive colon, and
        // the forward slash is refused so a path cannot mix separators.
        if (string.IsNullOrWhiteSpace(path)
            || path.Length < 4
            || !char.IsAsciiLetter(path[0])
            || path[1] != ':'
            || path[2] != '\\'
            || path.IndexOf(':', 2) >= 0
            || path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|', '/' }) >= 0
            || path.Any(char.IsControl)
            || path.EndsWith('\\'))
        {
            return false;
        }

        try
        {
            // A path that GetFullPath would rewrite (".." or "." segments, doubled backslashes,
            // trailing dots or spaces) is refused, so the path that is checked is exactly the path
            // that is opened. Only Windows reads such a path by these rules: elsewhere the
            // shape checks above stand alone.
            return !OperatingSystem.IsWindows() || string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>File name without its extension: the default display name.</summary>
    public static string DefaultName(string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        return Path.GetFileNameWithoutExtension(sourcePath);
    }

    /// <summary>The token of the import contract for a process exit code.</summary>
    public static string ErrorCodeOf(int exitCode)
        => _errorCodes.TryGetValue(exitCode, out string? errorCode) ? errorCode : "unknown";

    /// <summary>
    /// Reads, decodes and validates the file, writes every imported configuration under the
    /// maintenance lock and (with <paramref name="options"/> <c>.Connect</c>) records the pending
    /// connection. Every failure is logged (reason already redacted) and ended with
    /// its exit code. The installation key taken for the run (<c>--store-install-key</c>)
    /// is kept under DPAPI only after a successful installation (<see cref="Success"/>), so a
    /// refused, failed or already-imported package leaves no key behind; a staged key of a
    /// failed run is handed back.
    /// </summary>
    public async Task<int> RunAsync(ConfigImportOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The key is taken before the import runs; it is kept only after Success, and it can be
        // handed back after some failures.
        InstallKey? handedKey = options.StoreInstallKey
            ? ProfileKeyHandoff.TryTake(options.SourcePath, _isStagedCopy)
            : null;
        int exitCode = await RunImportAsync(options, cancellationToken).ConfigureAwait(false);

        // A failed DPAPI write only logs a warning: the tunnels are already installed, so the exit
        // code stays Success.
        if (exitCode == Success && handedKey is not null && _keepInstallKey is not null)
        {
            try
            {
                await _keepInstallKey(handedKey, cancellationToken).ConfigureAwait(false);
                LogInstallKeyKept(_logger);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or CryptographicException)
            {
                LogInstallKeyNotKept(_logger, exception.GetType().Name);
            }
        }
        else if (options.StoreInstallKey && handedKey is null)
        {
            LogInstallKeyMissing(_logger);
        }
        else if (handedKey is not null && _reportFailure is not null && IsFailedInstallation(exitCode))
        {
            await _reportFailure(handedKey, cancellationToken).ConfigureAwait(false);
        }

        return exitCode;
    }

    /// <summary>
    /// These are the exit codes after which the run may already have used the staged key; a retry
    /// of the same run can reuse it.
    /// </summary>
    private static bool IsFailedInstallation(int exitCode)
        => exitCode is StoreFailed or PackageInvalid or PackageKeyUnavailable or PackageDecryptionFailed
            or PackageSignatureInvalid or PackageExpired;

    private async Task<int> RunImportAsync(ConfigImportOptions options, CancellationToken cancellationToken)
    {
        string sourcePath = options.SourcePath;
        // The path shape is checked before the network probe, so a UNC or device path never
        // reaches the file system.
        if (!IsAcceptedSourcePath(sourcePath) || _files.IsNetworkPath(sourcePath))
        {
            return Fail(SourceRejected, "The path must be a full local path on a drive letter (no network share, device path, relative segment or stream).");
        }

        // An invalid --name ends the run before any read, so no file is opened for a command line
        // that would be refused anyway.
        if (options.Name is not null && !TunnelDisplayName.IsValid(options.Name))
        {
            return Fail(NameInvalid, NameRule);
        }

        LogStarted(_logger, sourcePath);

        // The read bound is the package limit (1 MiB); the tighter .conf limit (64 KiB) is applied
        // only once the content kind is known.
        SourceFileReadResult source = _files.Read(sourcePath, MaxReadLength);
        if (!source.Succeeded)
        {
            // Every read failure is mapped by ExitCodeOf; an unknown error token becomes
            // SourceUnreadable.
            return Fail(ExitCodeOf(source.Error!), "The file cannot be used (see the error code).");
        }

        // The length is kept here because Decode clears the buffer; the size refusal below still
        // needs it.
        int length = source.Content.Length;
        // The private copy is recorded before decoding, while the buffer still holds the bytes,
        // and a failed copy stops the import.
        if (_recordSource is not null)
        {
            try
            {
                await _recordSource(sourcePath, source.Content, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                LogStoreFailed(_logger, exception.GetType().Name, exception.HResult);
                return Fail(StoreFailed, "The imported file could not be recorded.");
            }
        }

        // Decode zeroes source.Content, so nothing after this point may read the raw bytes.
        string? text = Decode(source.Content);
        if (text is null)
        {
            return Fail(SourceUnreadable, "The file is not UTF-8 text.");
        }

        string kind = ConfContentDetector.Detect(text);
        LogKind(_logger, kind);

        // With --package-only a plain .conf is refused even when it is small and its folder is
        // protected.
        if (kind == "text" && options.PackageOnly)
        {
            return Fail(ContentRefused, "The file found next to the installer is not a deployment package: a .conf text is never imported automatically (give it with CONFIG=).");
        }

        // A package is not checked here: its signature rules apply, and the installer runs the
        // same folder check through the callback only when it needs it.
        if (kind == "text" && length <= MaxFileLength)
        {
            // A .conf within the size limit is refused before validation when its source is not
            // trusted; a larger .conf still reaches the size refusal below.
            int? untrusted = CheckSource(sourcePath, source);
            if (untrusted is not null)
            {
                return untrusted.Value;
            }
        }

        (int code, string? connectId, string? summary, string? singleId) = kind switch
        {
            "package" => await InstallPackageAsync(text, sourcePath, source, options, cancellationToken).ConfigureAwait(false),
            "text" when length > MaxFileLength => (Fail(SourceTooLarge, $"A .conf text is limited to {MaxFileLength} bytes."), null, null, null),
            "text" => await ImportTextAsync(text, options, cancellationToken).ConfigureAwait(false),
            "install_key_package" => (Fail(ContentRefused, "The file is protected by an installation key: give the key to the installer (INSTALL_KEY or INSTALL_KEY_FILE) or use zalvara tunnel import --install-key; the service never receives the key."), null, null, null),
            _ => (Fail(ContentRefused, "The file is a signed token or another JOSE object: neither a .conf text nor a deployment package (use POLICY= for a signed policy)."), null, null, null),
        };

        // A failing branch has already logged through Fail; its exit code is returned unchanged.
        if (code != Success)
        {
            return code;
        }

        // The pending connection is written only after the tunnel is stored. If this write fails,
        // the run returns StoreFailed even though the tunnel is already installed.
        if (connectId is not null)
        {
            // Records only the id, never a tunnel name.
            try
            {
                _ = await _policyStore.UpdateStateAsync(
                    current => current with { PendingConnect = connectId },
                    cancellationToken).ConfigureAwait(false);
                LogPendingConnect(_logger, connectId);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException)
            {
                LogStoreFailed(_logger, exception.GetType().Name, exception.HResult);
                return Fail(StoreFailed, "The pending connection could not be recorded.");
            }
        }

        // The reminder is logged only on success: the source file is never deleted or changed by
        // this flow.
        LogSourceReminder(_logger, sourcePath);
        LogSummary(_logger, summary ?? "-", connectId is not null ? "yes" : "no", singleId ?? "-");
        return Success;
    }

    /// <summary>Null when the file is a trusted source path; otherwise the refusal exit code, after
    /// logging the folder protection help and adding the recovery advice to the reason.</summary>
    private int? CheckSource(string sourcePath, SourceFileReadResult read)
    {
        // A null reason means the folder is protected.
        string? reason = _files.CheckProtection(sourcePath, read);
        if (reason is null)
        {
            return null;
        }

        LogUntrustedHelp(_logger);
        // The recovery advice is appended to the reason, and the icacls help is logged separately.
        return Fail(SourceUntrusted, reason
            + " Put the file in a folder that only SYSTEM and Administrators can change, or use a signed deployment package.");
    }

    /// <summary>
    /// Parses, applies the display name rules and validates (validator and key parsing) a
    /// .conf; writes nothing. <see cref="Success"/> with the accepted configuration in
    /// <paramref name="configuration"/>, or a refusal exit code. The display name is normalized
    /// and checked before the validation of the configuration.
    /// </summary>
    internal int ParseAndValidate(string text, string? displayName, string fallbackName, out TunnelConfiguration? configuration)
    {
        configuration = null;

        // Parsing uses the placeholder id; the real id is assigned by the writer when the
        // configuration is stored.
        ConfParseResult parse = ConfParser.Parse(PendingId, text);
        foreach (ConfIssue warning in parse.Warnings)
        {
            LogIssue(_logger, "warning", warning.Code, warning.LineNumber, warning.Key ?? "-");
        }

        if (!parse.Succeeded)
        {
            foreach (ConfIssue error in parse.Errors)
            {
                LogIssue(_logger, "error", error.Code, error.LineNumber, error.Key ?? "-");
            }
            return Fail(ConfigurationInvalid, "The configuration cannot be read.");
        }

        // The name precedence is --name, then the name inside the .conf, then the file name
        // without its extension. For example, "C:\cfg\office.conf" with neither name gives
        // "office".
        string? name = TunnelDisplayName.Normalize(displayName ?? parse.Configuration!.DisplayName ?? fallbackName);

        TunnelConfiguration candidate = new()
        {
            Name = PendingId,
            DisplayName = name,
            Interface = parse.Configuration!.Interface,
            Peers = parse.Configuration.Peers,
        };

        // The name is checked after normalization, since the result can differ from the raw input
        // (an empty result fails here).
        if (!TunnelDisplayName.IsValid(name))
        {
            // The candidate holds key material, so each refusal disposes of it before returning.
            candidate.Dispose();
            return Fail(NameInvalid, NameRule);
        }

        ValidationResult validation = _validator.Validate(candidate);
        if (!validation.IsValid)
        {
            foreach (ValidationFailure failure in validation.Errors)
            {
                LogValidationError(_logger, failure.ErrorCode, failure.PropertyName);
            }
            candidate.Dispose();
            return Fail(ConfigurationInvalid, "The configuration is not valid.");
        }

        // On Success ownership passes to the caller, which must dispose of the configuration.
        configuration = candidate;
        return Success;
    }

    /// <summary>The .conf branch: parses, validates, prepares the store and writes under the
    /// maintenance lock. <see cref="Success"/> with the connect id in the second element.</summary>
    private async Task<(int, string?, string?, string?)> ImportTextAsync(string text, ConfigImportOptions options, CancellationToken cancellationToken)
    {
        // A null configuration means refusal already holds the exit code that was logged.
        int refusal = ParseAndValidate(text, options.Name, DefaultName(options.SourcePath), out TunnelConfiguration? configuration);
        if (configuration is null)
        {
            return (refusal, null, null, null);
        }

        try
        {
            // The store directory is prepared only on this path, so a refused .conf writes
            // nothing.
            await _prepareStore(cancellationToken).ConfigureAwait(false);
            using TunnelImportTransaction transaction = await new TunnelImportWriter(_store)
                .StoreAsync([configuration], cancellationToken).ConfigureAwait(false);
            // Exactly one configuration was given to the writer, so index 0 is its result.
            StoredTunnel stored = transaction.Stored[0];
            // This runs before the logs and is best effort; it cannot turn a stored tunnel into a
            // failure.
            await ForgetPackageTunnelAsync(stored.Configuration.Name).ConfigureAwait(false);

            if (stored.Replaced)
            {
                LogReplaced(_logger, stored.Configuration.EffectiveDisplayName, stored.Configuration.Name);
            }

            string publicKey = PublicKeyOf(stored.Configuration);
            LogImported(_logger, stored.Configuration.EffectiveDisplayName, stored.Configuration.Name, publicKey);
            // The elements are the exit code, the connect id (only with --connect), the summary
            // name and the single id.
            return (Success, options.Connect ? stored.Configuration.Name : null, stored.Configuration.EffectiveDisplayName, stored.Configuration.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or Win32Exception or InvalidOperationException)
        {
            LogStoreFailed(_logger, exception.GetType().Name, exception.HResult);
            return (Fail(StoreFailed, "The tunnel could not be written to the protected data folder."), null, null, null);
        }
        finally
        {
            // Disposed of on every path, whether the write succeeded or not.
            configuration.Dispose();
        }
    }

    /// <summary>
    /// The deployment-package branch: verifies, decrypts and
    /// installs the package under the maintenance lock. <see cref="Success"/> with the
    /// pending-connect id given by the installer, a summary of the installed display names and
    /// the id of a single installed tunnel; a refused package maps its error
    /// to an exit code.
    /// </summary>
    private async Task<(int, string?, string?, string?)> InstallPackageAsync(
        string package,
        string sourcePath,
        SourceFileReadResult read,
        ConfigImportOptions options,
        CancellationToken cancellationToken)
    {
        // A package carries its own display names, so --name is only reported as ignored.
        if (options.Name is not null)
        {
            LogNameIgnored(_logger);
        }

        if (options.AllowUnsigned)
        {
            LogAllowUnsigned(_logger);
        }

        // The folder check is passed as a delegate, so the installer decides when a package needs
        // a protected source folder.
        PackageInstallResult result = await _packages.InstallAsync(
            package,
            options.AllowUnsigned,
            _prepareStore,
            cancellationToken,
            () => _files.CheckProtection(sourcePath, read)).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            foreach (DeploymentIssue issue in result.Issues)
            {
                // An empty issue path is logged as "-" so the structured field is never blank.
                LogPackageIssue(_logger, issue.Code, issue.Path.Length == 0 ? "-" : issue.Path);
            }

            if (result.Error == "source_untrusted")
            {
                LogUntrustedHelp(_logger);
            }

            return (Fail(ExitCodeOfPackage(result.Error!), result.Detail ?? "The package cannot be installed."), null, null, null);
        }

        // For example, tunnels "Office" and "Lab" give "Office / Lab", and no single id is set
        // because the count is 2. An empty list gives "-".
        string summary = string.Join(" / ", result.Report!.Tunnels.Select(tunnel => tunnel.DisplayName));
        string? singleId = result.Report.Tunnels.Count == 1 ? result.Report.Tunnels[0].Id : null;
        return (Success, result.ConnectId, summary.Length == 0 ? "-" : summary, singleId);
    }

    /// <summary>The import contract for a source read failure (all of them precede any
    /// decoding; the decode failure stays SourceUnreadable).</summary>
    private static int ExitCodeOf(string readError) => readError switch
    {
        "source_not_found" => SourceNotFound,
        "source_reparse_point" => SourceReparsePoint,
        "source_too_large" => SourceTooLarge,
        "source_access_denied" => SourceAccessDenied,
        _ => SourceUnreadable,
    };

    /// <summary>The contract for a package refusal (any other code, including
    /// deployment_invalid, is PackageInvalid).</summary>
    private static int ExitCodeOfPackage(string error) => error switch
    {
        "deployment_key_missing" or "deployment_key_unknown" => PackageKeyUnavailable,
        "deployment_decryption_failed" => PackageDecryptionFailed,
        "deployment_signature_invalid" => PackageSignatureInvalid,
        "deployment_expired" => PackageExpired,
        "deployment_rolled_back" => PackageRolledBack,
        "store_failed" => StoreFailed,
        "source_untrusted" => SourceUntrusted,
        _ => PackageInvalid,
    };

    /// <summary>Strict UTF-8 decoding: null when the bytes are not valid UTF-8 text. The buffer
    /// is cleared whether it decodes or not.</summary>
    private static string? Decode(byte[] content)
    {
        try
        {
            using MemoryStream stream = new(content, writable: false);
            using StreamReader reader = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        finally
        {
            // The content is cleared even when decoding throws, since the buffer can hold private
            // keys.
            CryptographicOperations.ZeroMemory(content);
        }
    }

    /// <summary>
    /// Public key in base64 derived from the configuration's embedded private key, logged with
    /// the imported tunnel (it identifies the agent when the VPN server is checked). "-" without
    /// a private key; "unavailable" when the native library in this process is
    /// missing or the key is rejected: the public key is an aid for logs, never worth failing the
    /// import over.
    /// </summary>
    private string PublicKeyOf(TunnelConfiguration configuration)
    {
        TunnelKey? privateKey = configuration.Interface.PrivateKey;
        if (privateKey is null)
        {
            return "-";
        }

        try
        {
            using TunnelKey publicKey = _keys.DerivePublicKey(privateKey);
            return publicKey.ToBase64String();
        }
        catch (Exception exception) when (exception is DllNotFoundException
            or EntryPointNotFoundException or CryptographicException)
        {
            return "unavailable";
        }
    }

    private int Fail(int exitCode, string reason)
    {
        // Every failure goes through this method, so each refusal produces exactly one "failed"
        // log line with its token and exit code.
        LogFailed(_logger, ErrorCodeOf(exitCode), exitCode, reason);
        return exitCode;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Importing the tunnel configuration {SourcePath}.")]
    private static partial void LogStarted(ILogger logger, string sourcePath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Content detected: {Kind}.")]
    private static partial void LogKind(ILogger logger, string kind);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Configuration {Severity} {IssueCode} at line {LineNumber} (key {Key}).")]
    private static partial void LogIssue(ILogger logger, string severity, string issueCode, int lineNumber, string key);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Configuration error {IssueCode} on {Field}.")]
    private static partial void LogValidationError(ILogger logger, string issueCode, string field);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Package error {IssueCode} at {Path}.")]
    private static partial void LogPackageIssue(ILogger logger, string issueCode, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "CONFIG_NAME is ignored for a deployment package (each tunnel has its display name).")]
    private static partial void LogNameIgnored(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Writing the tunnel failed ({ExceptionType}, 0x{HResult:X8}).")]
    private static partial void LogStoreFailed(ILogger logger, string exceptionType, int hResult);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tunnel {DisplayName} (id {TunnelId}) already existed and has been replaced.")]
    private static partial void LogReplaced(ILogger logger, string displayName, string tunnelId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {DisplayName} imported (id {TunnelId}, public key {PublicKey}).")]
    private static partial void LogImported(ILogger logger, string displayName, string tunnelId, string publicKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelId} will be connected at the next start of the service.")]
    private static partial void LogPendingConnect(ILogger logger, string tunnelId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{SourcePath} was not modified and still contains private keys: delete it or restrict its access (CONFIG_DELETE=1 deletes it once the installation succeeded).")]
    private static partial void LogSourceReminder(ILogger logger, string sourcePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Unsigned deployment packages are allowed for this installation (CONFIG_ALLOW_UNSIGNED=1).")]
    private static partial void LogAllowUnsigned(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Copy the file to a folder that only SYSTEM and Administrators can change, for example: icacls <folder> /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" then icacls <file> /reset. A signed deployment package needs no protected folder.")]
    private static partial void LogUntrustedHelp(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Import summary: tunnels={Tunnels}; connect={Connect}; single={SingleId}")]
    private static partial void LogSummary(ILogger logger, string tunnels, string connect, string singleId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Import failed: {ErrorCode} (exit code {ExitCode}). {Reason}")]
    private static partial void LogFailed(ILogger logger, string errorCode, int exitCode, string reason);

    private async Task ForgetPackageTunnelAsync(string id)
    {
        // A tunnel written from a .conf is no longer managed by a deployment package, so its id
        // leaves the package record. Best effort: a record that cannot be updated never changes
        // the outcome of the import.
        if (_packageTunnels is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None is used so that a cancelled run does not leave the id in the
            // package record after the tunnel was written.
            await _packageTunnels.RemoveAsync(id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogPackageRecordFailed(_logger, exception.GetType().Name, exception.HResult);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The record of the package tunnels could not be updated ({ExceptionType}, 0x{HResult:X8}).")]
    private static partial void LogPackageRecordFailed(ILogger logger, string exceptionType, int hResult);

    [LoggerMessage(Level = LogLevel.Information, Message = "Installation key kept (DPAPI of SYSTEM) for the profile updates.")]
    private static partial void LogInstallKeyKept(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Installation key not kept ({ExceptionType}): the profile cannot be updated from this device.")]
    private static partial void LogInstallKeyNotKept(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No installation key next to the staged package: the profile cannot be updated from this device.")]
    private static partial void LogInstallKeyMissing(ILogger logger);
}

/// <summary>
/// Parsed <c>/import-config</c> command line:
/// <paramref name="SourcePath"/> is validated as a Windows path and never as a user path;
/// <paramref name="Name"/> still has to pass the validator (exit code <see cref="ConfigImport.NameInvalid"/>);
/// <paramref name="StoreInstallKey"/> keeps a key handed through the run-once folder once the
/// installation succeeds.
/// </summary>
public sealed record ConfigImportOptions(string SourcePath, string? Name, bool Connect, bool AllowUnsigned, bool PackageOnly, bool StoreInstallKey);
