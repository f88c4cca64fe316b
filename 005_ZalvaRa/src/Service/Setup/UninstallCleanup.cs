using System.ComponentModel;
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Chiamato dal disinstallatore via <see cref="Switch"/>. Rimuove i servizi dei tunnel che eseguono questo
/// eseguibile e la cartella <c>active</c>. Senza opzioni lascia i tunnel salvati; <c>--purge</c> elimina
/// tunnel e log, <c>--purge-tunnels</c> la sola configurazione e <c>--purge-logs</c> i soli log.
/// </summary>
public sealed partial class UninstallCleanup
{
    /// <summary>Primo argomento che richiede la pulizia.</summary>
    public const string Switch = "/uninstall-cleanup";

    /// <summary>Elimina sia i tunnel sia i log.</summary>
    public const string PurgeOption = "--purge";

    /// <summary>Elimina la sola configurazione dei tunnel.</summary>
    public const string PurgeTunnelsOption = "--purge-tunnels";

    /// <summary>Elimina i soli log.</summary>
    public const string PurgeLogsOption = "--purge-logs";

    /// <summary>
    /// Segnala la rimozione del prodotto: la scelta sui tunnel può essere forzata dalla policy installata e si
    /// rimuove l'avvio automatico.
    /// </summary>
    public const string ProductRemovalOption = "--product-removal";

    /// <summary>Codice di uscita: pulizia completata senza errori.</summary>
    public const int Success = 0;

    /// <summary>Codice di uscita: almeno un'eliminazione non è riuscita.</summary>
    public const int PartialFailure = 1;

    /// <summary>Codice di uscita: argomenti non ammessi.</summary>
    public const int Usage = 2;

    /// <summary>
    /// L'eliminazione di una directory già vuota, ma con un handle aperto, su Windows può fallire in modo
    /// transitorio: ci si riprova invece di contare subito un fallimento.
    /// </summary>
    private const int DeleteAttempts = 5;

    private readonly TunnelServiceManager _tunnels;
    /// <summary>
    /// Used directly only for services whose names are not valid tunnel names, and for reading
    /// service configuration.
    /// </summary>
    private readonly IServiceControlManager _scm;
    private readonly Func<IEnumerable<string>> _listServiceNames;
    private readonly VendorProfile _vendor;
    private readonly WindowsDataPaths _paths;
    private readonly string _serviceExecutablePath;
    private readonly ILogger<UninstallCleanup> _logger;
    private readonly TimeSpan _retryDelay;
    private readonly Func<InstallOption> _keepTunnelsPolicy;
    private readonly Func<CancellationToken, Task> _unlinkDevice;
    private readonly Action _removeStartup;

    public UninstallCleanup(
        TunnelServiceManager tunnels,
        IServiceControlManager scm,
        Func<IEnumerable<string>> listServiceNames,
        VendorProfile vendor,
        WindowsDataPaths paths,
        string serviceExecutablePath,
        ILogger<UninstallCleanup> logger,
        TimeSpan? retryDelay = null,
        Func<InstallOption>? keepTunnelsPolicy = null,
        Func<CancellationToken, Task>? unlinkDevice = null,
        Action? removeStartup = null)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        ArgumentNullException.ThrowIfNull(scm);
        ArgumentNullException.ThrowIfNull(listServiceNames);
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceExecutablePath);
        ArgumentNullException.ThrowIfNull(logger);

        _tunnels = tunnels;
        _scm = scm;
        _listServiceNames = listServiceNames;
        _vendor = vendor;
        _paths = paths;
        _serviceExecutablePath = serviceExecutablePath;
        _logger = logger;
        // Each optional dependency has a default: a 1 s retry delay, a policy that returns null,
        // an unlink that completes immediately and a startup removal that does nothing.
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(1);
        _keepTunnelsPolicy = keepTunnelsPolicy ?? (() => null);
        _unlinkDevice = unlinkDevice ?? (static _ => Task.CompletedTask);
        _removeStartup = removeStartup ?? (() => { });
    }

    /// <summary>
    /// Vero se gli argomenti richiedono la pulizia: primo elemento <see cref="Switch"/>, senza distinzione fra
    /// maiuscole e minuscole.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // An empty list is never a cleanup request. The switch is matched without regard to case.
        return args.Count >= 1
            && string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Vero se gli argomenti dopo <see cref="Switch"/> sono ammessi. Senza opzioni il disinstallatore lascia
    /// i dati; <c>--purge</c> elimina sia tunnel sia log; <c>--purge-tunnels</c> e <c>--purge-logs</c> isolano
    /// le categorie.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out bool purge)
    {
        // The single flag is true only if both categories were requested. A request for only one
        // category cannot be expressed by it, so it purges neither rather than both.
        var parsed = TryParse(args, out var purgeTunnels, out var purgeLogs);
        purge = purgeTunnels && purgeLogs;
        return parsed;
    }

    public static bool TryParse(IReadOnlyList<string> args, out bool purgeTunnels, out bool purgeLogs)
        => TryParse(args, out purgeTunnels, out purgeLogs, out _);

    /// <summary>
    /// Forma ampliata: rifiuta le opzioni sconosciute, così un disinstallatore più nuovo fallisce in modo
    /// visibile invece di eseguire una pulizia non richiesta. <see cref="ProductRemovalOption"/> segnala la
    /// rimozione del prodotto e abilita la rimozione dell'avvio automatico.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out bool purgeTunnels, out bool purgeLogs, out bool productRemoval)
    {
        ArgumentNullException.ThrowIfNull(args);

        purgeTunnels = false;
        purgeLogs = false;
        productRemoval = false;
        // The first element is assumed to be Switch and is not checked here. Options can repeat
        // and come in any order, and their effects only accumulate.
        foreach (var argument in args.Skip(1))
        {
            if (string.Equals(argument, PurgeOption, StringComparison.OrdinalIgnoreCase))
            {
                purgeTunnels = true;
                purgeLogs = true;
            }
            else if (string.Equals(argument, PurgeTunnelsOption, StringComparison.OrdinalIgnoreCase))
            {
                purgeTunnels = true;
            }
            else if (string.Equals(argument, PurgeLogsOption, StringComparison.OrdinalIgnoreCase))
            {
                purgeLogs = true;
            }
            else if (string.Equals(argument, ProductRemovalOption, StringComparison.OrdinalIgnoreCase))
            {
                productRemoval = true;
            }
            else
            {
                // On an unknown option, the out values already hold whatever was set before it.
                // Callers must ignore them when the result is false.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Esegue la pulizia. Le eliminazioni di cartelle singole sono in best-effort: un handle aperto o un file
    /// di log bloccato non deve impedire di portare a termine le altre; ogni cartella viene comunque tentata, ma
    /// l'errore finale è uno solo, così il disinstallatore del prodotto può segnalarlo tramite valore di ritorno.
    /// </summary>
    public Task<int> RunAsync(bool purge, CancellationToken cancellationToken)
        => RunAsync(purge, purge, cancellationToken);

    public Task<int> RunAsync(bool purgeTunnels, bool purgeLogs, CancellationToken cancellationToken)
        => RunAsync(purgeTunnels, purgeLogs, productRemoval: false, cancellationToken);

    public async Task<int> RunAsync(bool purgeTunnels, bool purgeLogs, bool productRemoval, CancellationToken cancellationToken)
    {
        if (productRemoval)
        {
            // La policy installata può imporre se conservare i tunnel salvati, sostituendo la scelta del
            // disinstallatore.
            var keep = _keepTunnelsPolicy();
            var effective = UninstallTunnelsRule.Effective(keep);
            // Effective.Value is the value for keeping tunnels, so a purge flag equal to it
            // contradicts a forced policy. For example, a forced keep=true with purgeTunnels=true
            // sets purgeTunnels to false, and a forced keep=false with purgeTunnels=false sets it
            // to true. When the flag already agrees, nothing changes and nothing is logged.
            if (effective.Forced && purgeTunnels == effective.Value)
            {
                purgeTunnels = !effective.Value;
                // A forced rule with no policy value means the policy is silent about keeping
                // tunnels. This path logs that the stored tunnels are deleted instead of naming a
                // forced value.
                if (keep is null)
                {
                    LogSilentPolicy(_logger);
                }
                else
                {
                    LogForcedByPolicy(_logger, effective.Value);
                }
            }
        }

        // Con una qualsiasi purge si scollega il dispositivo; un errore viene solo registrato e non interrompe
        // la pulizia.
        if (purgeTunnels || purgeLogs)
        {
            await TryUnlinkDeviceAsync(cancellationToken).ConfigureAwait(false);
        }

        // Services are stopped and deleted before any folder is removed. A running tunnel service
        // could otherwise hold open handles in those folders.
        var failures = await RemoveTunnelServicesAsync(cancellationToken).ConfigureAwait(false);

        // La cartella active si rimuove in ogni caso.
        if (!await TryDeleteDirectoryAsync(_paths.Active, cancellationToken).ConfigureAwait(false))
        {
            failures++;
        }

        // Con entrambe le purge si elimina l'intera radice dei dati.
        if (purgeTunnels && purgeLogs)
        {
            // With both purges, the single Root deletion replaces the per-category lists below.
            if (!await TryDeleteDirectoryAsync(_paths.Root, cancellationToken).ConfigureAwait(false))
            {
                failures++;
            }
        }
        else if (purgeTunnels)
        {
            // A tunnels-only purge also removes Profile and History, which the logs-only purge
            // removes as well.
            foreach (var directory in new[] { _paths.Tunnels, _paths.PolicyState, _paths.Profile, _paths.Backup, _paths.Updates, _paths.History, _paths.Settings })
            {
                if (!await TryDeleteDirectoryAsync(directory, cancellationToken).ConfigureAwait(false))
                {
                    failures++;
                }
            }

            // I file della policy non hanno una cartella dedicata: si eliminano uno per uno.
            foreach (var file in new[] { _paths.PlainPolicyFile, _paths.SignedPolicyFile })
            {
                // A policy file that does not exist counts as success.
                if (!TryDeleteFile(file))
                {
                    failures++;
                }
            }
        }
        else if (purgeLogs)
        {
            if (!await TryDeleteDirectoryAsync(_paths.Logs, cancellationToken).ConfigureAwait(false))
            {
                failures++;
            }

            if (!await TryDeleteDirectoryAsync(_paths.Profile, cancellationToken).ConfigureAwait(false))
            {
                failures++;
            }

            if (!await TryDeleteDirectoryAsync(_paths.History, cancellationToken).ConfigureAwait(false))
            {
                failures++;
            }
        }

        // Con la rimozione del prodotto si toglie anche l'avvio automatico all'accesso.
        if (productRemoval)
        {
            if (!TryRemoveStartup())
            {
                failures++;
            }
        }

        // The logged purgeTunnels is the value after any policy override, not the one the caller
        // passed.
        LogCompleted(_logger, purgeTunnels, purgeLogs, failures);

        // Any positive failure count maps to the single PartialFailure code, and the individual
        // failures appear only in the log.
        return failures == 0 ? Success : PartialFailure;
    }

    /// <summary>
    /// Scollegamento best-effort del dispositivo: un errore viene registrato e non interrompe la rimozione dei
    /// tunnel e dei log.
    /// </summary>
    private async Task TryUnlinkDeviceAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _unlinkDevice(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogUnlinkFailed(_logger, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Rimozione best-effort dell'avvio automatico all'accesso: un errore di I/O o di permessi viene registrato
    /// e contato come fallimento.
    /// </summary>
    private bool TryRemoveStartup()
    {
        try
        {
            _removeStartup();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only the exception type name is logged, not the message or stack.
            LogStartupFailed(_logger, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Cancellazione best-effort di un solo file: la stessa tolleranza delle cartelle, per un errore di I/O o un
    /// permesso negato, perché la pulizia non deve interrompersi a metà.
    /// </summary>
    private bool TryDeleteFile(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (file.Exists)
            {
                file.Delete();
                LogDirectoryDeleted(_logger, path);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogDirectoryFailed(_logger, path, ex);
            return false;
        }
    }

    /// <summary>
    /// Ferma ed elimina i servizi il cui nome inizia con il prefisso dei tunnel e che eseguono questo
    /// eseguibile. Restituisce il numero di fallimenti.
    /// </summary>
    private async Task<int> RemoveTunnelServicesAsync(CancellationToken cancellationToken)
    {
        var prefix = _vendor.TunnelServicePrefix;

        List<string> names;
        try
        {
            // The name must be strictly longer than the prefix, so the tunnel name sliced below is
            // never empty. A service named exactly the prefix is ignored. ToList runs the
            // enumeration here, so its errors are caught by the filter below.
            names = _listServiceNames()
                .Where(name => name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            LogEnumerationFailed(_logger, ex);
            // A failed enumeration counts as one failure and skips all service removal. Folder
            // cleanup still continues in the caller.
            return 1;
        }

        var failures = 0;
        foreach (var serviceName in names)
        {
            var tunnelName = serviceName[prefix.Length..];
            try
            {
                // Il prefisso non basta a dire che il servizio sia di questo prodotto: si controlla anche
                // l'eseguibile.
                if (!IsOwnTunnelService(serviceName))
                {
                    LogServiceSkipped(_logger, serviceName);
                    continue;
                }

                // A tunnel name that fails validation cannot go through TunnelServiceManager. Such
                // a service is stopped and deleted by service name, but only after the executable
                // check has passed.
                if (TunnelName.IsValid(tunnelName))
                {
                    // Con un nome valido la rimozione resta via TunnelServiceManager
                    await _tunnels.StopAndRemoveAsync(tunnelName, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Un nome non valido per un tunnel si rimuove direttamente via SCM
                    _scm.StopService(serviceName);
                    _scm.DeleteService(serviceName);
                }

                LogServiceRemoved(_logger, serviceName);
            }
            catch (Exception ex) when (ex is TunnelBackendException or Win32Exception)
            {
                failures++;
                LogServiceFailed(_logger, serviceName, ex);
            }
        }

        return failures;
    }

    private bool IsOwnTunnelService(string serviceName)
    {
        var configuration = _scm.QueryConfiguration(serviceName);

        // Il percorso atteso è l'eseguibile fra virgolette seguito da `/service` e da uno spazio.
        var expectedPrefix = $"\"{_serviceExecutablePath}\" {"/service"} ";
        // The trailing space after /service is part of the required prefix. A path such as
        // "C:\x\app.exe" /service tun1 matches, but "C:\x\app.exe" /serviceX does not. A null
        // configuration counts as foreign, so the service is left alone.
        return configuration is not null
            && configuration.BinaryPath.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Eliminazione best-effort: un file di log ancora aperto o un permesso mancante su alcuni file non devono
    /// impedire di portare a termine le altre cartelle. I tentativi ripetuti coprono l'eliminazione di una
    /// directory già vuota ma con un handle aperto, che su Windows può fallire in modo transitorio.
    /// </summary>
    private async Task<bool> TryDeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // There are at most DeleteAttempts tries with a delay between each. With 5 attempts and
        // the default 1 s delay, a folder can take about 4 s before it is reported as failed.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                if (!directory.Exists)
                {
                    // A folder that is already absent counts as success, so running the cleanup a
                    // second time reports no failures for it.
                    return true;
                }

                // Un punto di reparse si elimina senza seguirlo: si toglie il solo collegamento, non il contenuto
                // della destinazione.
                directory.Delete(recursive: !directory.Attributes.HasFlag(FileAttributes.ReparsePoint));
                LogDirectoryDeleted(_logger, path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= DeleteAttempts)
                {
                    LogDirectoryFailed(_logger, path, ex);
                    return false;
                }
            }

            // Cancellation during the delay throws out of the loop and out of RunAsync rather than
            // being counted as a failure.
            await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel service {ServiceName} stopped and deleted.")]
    private static partial void LogServiceRemoved(ILogger logger, string serviceName);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Service {ServiceName} has the tunnel prefix but does not run this executable: left untouched.")]
    private static partial void LogServiceSkipped(ILogger logger, string serviceName);

    [LoggerMessage(Level = LogLevel.Error, Message = "Tunnel service {ServiceName} could not be stopped or deleted.")]
    private static partial void LogServiceFailed(ILogger logger, string serviceName, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "The installed services could not be listed.")]
    private static partial void LogEnumerationFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Folder {Path} deleted.")]
    private static partial void LogDirectoryDeleted(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Error, Message = "Folder {Path} could not be deleted.")]
    private static partial void LogDirectoryFailed(ILogger logger, string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Uninstall cleanup completed (tunnels deleted: {PurgeTunnels}, logs deleted: {PurgeLogs}, failures: {Failures}).")]
    private static partial void LogCompleted(ILogger logger, bool purgeTunnels, bool purgeLogs, int failures);

    [LoggerMessage(Level = LogLevel.Information, Message = "The installed policy forces keepTunnelsOnUninstall={Keep}: the choice of the removal is replaced.")]
    private static partial void LogForcedByPolicy(ILogger logger, bool keep);

    [LoggerMessage(Level = LogLevel.Information, Message = "The installed policy does not allow keeping the stored tunnels (keepTunnelsOnUninstall absent): they are deleted.")]
    private static partial void LogSilentPolicy(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "The start of the application at logon could not be removed ({ExceptionType}).")]
    private static partial void LogStartupFailed(ILogger logger, string exceptionType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The device could not be unlinked ({ExceptionType}): the uninstallation goes on.")]
    private static partial void LogUnlinkFailed(ILogger logger, string exceptionType);
}
