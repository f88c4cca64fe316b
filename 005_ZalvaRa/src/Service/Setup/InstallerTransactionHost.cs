using Microsoft.Extensions.Logging;
using ZalvaRa.Service.Profile;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// The installer's rollback and commit actions, run as a service process under
/// LocalSystem. Decides by itself whether there is something to restore or
/// commit.
/// </summary>
public static partial class InstallerTransactionHost
{
    /// <summary>"/import-rollback &lt;step&gt;" restores after a failed import.</summary>
    public const string RollbackSwitch = "/import-rollback";

    /// <summary>"/import-commit" deletes the snapshots after a committed import.</summary>
    public const string CommitSwitch = "/import-commit";

    /// <summary>"--delete-source &lt;file&gt;" after "/import-rollback" or
    /// "/import-commit" deletes the recorded source file of the transaction: on a
    /// rollback only a staged local copy.</summary>
    public const string DeleteSourceOption = "--delete-source";

    /// <summary>"--delete-original &lt;file&gt;" after "/import-commit" deletes
    /// the operator's source file (CONFIG_DELETE=1): only honoured when the
    /// recorded file is a staged copy, the path is not that copy, and it is an
    /// accepted import path. Can be combined with
    /// <see cref="DeleteSourceOption"/>
    /// (`--delete-source src --delete-original orig`).</summary>
    public const string DeleteOriginalOption = "--delete-original";

    /// <summary>Prefix of the staged copies' folder names.</summary>
    public const string StagingFolderPrefix = "msi-config-";

    /// <summary>True when the command line continues the installer transaction,
    /// not a service run.</summary>
    public static bool IsRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Checks only the first argument; the rest is validated by TryParse, so a malformed line
        // still selects this mode and then logs its usage.
        return args.Count >= 1 && (string.Equals(args[0], RollbackSwitch, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(args[0], CommitSwitch, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses the transaction switch line: "/import-rollback &lt;step&gt;", "/import-commit" and one
    /// of "--delete-source &lt;file&gt;" / "--delete-original &lt;file&gt;" (chained on the commit).
    /// A non-plausible path is refused, so a bad switch line erases nothing.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out bool isRollback,
        out string? step, out string? deleteSource)
    {
        // Drops delete-original, but the overload below still accepts it, so a commit line that
        // carries it parses as valid.
        return TryParse(args, out isRollback, out step, out deleteSource, out _);
    }

    /// <summary>See <see cref="TryParse(IReadOnlyList{string}, out bool, out string, out string)"/>.</summary>
    public static bool TryParse(IReadOnlyList<string> args, out bool isRollback,
        out string? step, out string? deleteSource, out string? deleteOriginal)
    {
        ArgumentNullException.ThrowIfNull(args);
        deleteOriginal = null;
        isRollback = args.Count >= 1 && string.Equals(args[0], RollbackSwitch, StringComparison.OrdinalIgnoreCase);
        step = null;
        deleteSource = null;
        if (isRollback)
        {
            // The rollback row passes the step: "/import-rollback
            // policy|config"; "--delete-source <file>" may follow.
            var hasStep = args.Count is 2 or 4;
            // Lowered, so the "config" comparison in RunAsync also matches a switch given in upper
            // case.
            step = hasStep ? args[1].ToLowerInvariant() : null;
            // With 4 arguments the third must be the delete-source option; anything else fails the
            // parse, and a count of 3 reaches IsStep with a null step.
            if (args.Count == 4)
            {
                if (!string.Equals(args[2], DeleteSourceOption, StringComparison.OrdinalIgnoreCase)
                    || !ConfigImport.IsPlausiblePath(args[3]))
                {
                    return false;
                }
                deleteSource = args[3];
            }
            return InstallerSnapshot.IsStep(step);
        }

        // The commit row: "/import-commit" alone, with one "--delete-source
        // <file>" (staged copies) and/or one "--delete-original <file>" (the
        // operator's original, CONFIG_DELETE=1): any order, each at most once.
        if (args.Count is not 1 and not 3 and not 5)
        {
            return false;
        }
        for (var i = 1; i < args.Count; i += 2)
        {
            // A path that is not plausible fails the whole parse, even when it belongs to an
            // option that would otherwise be valid.
            if (!ConfigImport.IsPlausiblePath(args[i + 1]))
            {
                return false;
            }
            if (string.Equals(args[i], DeleteSourceOption, StringComparison.OrdinalIgnoreCase)
                && deleteSource is null)
            {
                deleteSource = args[i + 1];
            }
            else if (string.Equals(args[i], DeleteOriginalOption, StringComparison.OrdinalIgnoreCase)
                     && deleteOriginal is null)
            {
                deleteOriginal = args[i + 1];
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Runs the transaction and returns the process exit code (0).</summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        using var loggerFactory = InstallerConsole.CreateLoggerFactory();
        var logger = loggerFactory.CreateLogger("ZalvaRa.Service.Setup.InstallerTransaction");
        if (!TryParse(args, out var isRollback, out var step, out var deleteSource, out var deleteOriginal))
        {
            LogUsage(logger);
            // Every outcome returns 0, so a bad switch line or a refused delete never fails the
            // installer's rollback or commit.
            return 0;
        }
        var protectedFileSystem = new WindowsProtectedFileSystem();
        // The snapshots and the source record live in protected storage, so any other account
        // stops here before anything is restored or deleted.
        if (!protectedFileSystem.IsLocalSystem)
        {
            LogNotLocalSystem(logger);
            return 0;
        }
        var dataPaths = new WindowsDataPaths(VendorProfile.FromAssembly(typeof(InstallerTransactionHost).Assembly));
        var snapshot = new InstallerSnapshot(dataPaths, protectedFileSystem,
            loggerFactory.CreateLogger<InstallerSnapshot>());
        var sourceRecord = new ImportSourceRecord(dataPaths, protectedFileSystem);
        // The recorded source, read before the transaction discards it.
        var record = await sourceRecord.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (isRollback)
        {
            await snapshot.RestoreAsync(step!, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            snapshot.Discard();
            LogCommitted(logger);
        }
        if (deleteSource is not null
            && MayDelete(isRollback, deleteSource, record?.Path,
                ImportSourceRecord.ProfilesDirectory(), ImportSourceRecord.SystemProfileDirectory()))
        {
            // record is non-null here, because MayDelete returns false for a null recorded path;
            // the hash is the recorded import's, so a file edited since the import is kept.
            DeleteSource(logger, deleteSource, record!.Value.Sha256);
        }
        else if (deleteSource is not null)
        {
            LogDeleteRefused(logger, deleteSource);
        }
        if (deleteOriginal is not null
            && MayDeleteOriginal(isRollback, deleteOriginal, record?.Path,
                ImportSourceRecord.ProfilesDirectory(), ImportSourceRecord.SystemProfileDirectory()))
        {
            // Checked against the recorded file's hash as well, so the original is deleted only
            // while it still has the same content as the staged copy made from it.
            DeleteSource(logger, deleteOriginal, record!.Value.Sha256);
        }
        else if (deleteOriginal is not null)
        {
            LogDeleteRefused(logger, deleteOriginal);
        }
        // The record is kept across the policy rollback row and discarded on a
        // commit or on the config rollback row.
        if (!isRollback || step == "config")
        {
            sourceRecord.Discard();
        }
        return 0;
    }

    /// <summary>True when the explicitly requested delete-source file is the file
    /// this transaction imported and nothing else; in a rollback additionally only a
    /// staged local copy, never the operator's original (see
    /// <see cref="ImportSourceRecord.IsStagedCopy"/>).</summary>
    public static bool MayDelete(bool isRollback, string requested, string? recordedPath,
        string? profilesDirectory, string? systemProfileDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // A missing record or any path other than the recorded one refuses the delete; the
        // comparison ignores case, as Windows paths do.
        if (recordedPath is null
            || !string.Equals(requested, recordedPath, StringComparison.OrdinalIgnoreCase)
            || !ConfigImport.IsAcceptedSourcePath(requested))
        {
            return false;
        }
        // On a rollback only a file staged as a local copy is deleted.
        return !isRollback || ImportSourceRecord.IsStagedCopy(requested, profilesDirectory, systemProfileDirectory);
    }

    /// <summary>True when the explicitly requested delete-original file may be
    /// deleted: never on a rollback, never the recorded file itself (that is
    /// delete-source's job), and only when the recorded file is a staged
    /// copy.</summary>
    public static bool MayDeleteOriginal(bool isRollback, string original, string? recordedPath,
        string? profilesDirectory, string? systemProfileDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Each condition alone refuses: a rollback, no record, a recorded file that is not a
        // staged copy, the recorded file itself, or a path that is not accepted for import.
        return !isRollback && recordedPath is not null
            && ImportSourceRecord.IsStagedCopy(recordedPath, profilesDirectory, systemProfileDirectory)
            && !string.Equals(original, recordedPath, StringComparison.OrdinalIgnoreCase)
            && ConfigImport.IsAcceptedSourcePath(original);
    }

    /// <summary>Deletes the file when it is unchanged and not on a network drive.
    /// After deleting a staged copy its key handoff is removed and its now-empty
    /// directory is pruned too (best effort).</summary>
    private static void DeleteSource(ILogger logger, string path, byte[] sha256)
    {
        // Both a network drive and a hash mismatch leave the file in place and only log; the run
        // still ends with 0.
        if (ConfigImportHost.IsNetworkDrive(path)
            || !SourceFileReader.DeleteIfUnchanged(path, sha256))
        {
            LogSourceNotDeleted(logger, path);
            return;
        }
        LogSourceDeleted(logger, path);
        // Through IsStagedCopy, the one containment rule.
        var directory = Path.GetDirectoryName(path);
        // A delete-original path outside the staging folders fails this check, so the operator's
        // own directory is never touched.
        if (directory is not null && ImportSourceRecord.IsStagedCopy(path, ImportSourceRecord.ProfilesDirectory(),
                ImportSourceRecord.SystemProfileDirectory()))
        {
            // Runs before the folder delete, so a folder holding only the key handoff can still be
            // pruned empty.
            ProfileKeyHandoff.Delete(path, _ => true);
            try
            {
                // Only the staged copy's own folder is removed, and only when empty; a
                // non-recursive delete throws instead of taking along anything else placed there.
                Directory.Delete(directory, false);   // non-recursive, non-empty throws
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Not empty or in use: left in place.
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message =
        "{SourcePath} is not deleted: it is not the file imported by this installation (or not a local copy made by the wizard).")]
    private static partial void LogDeleteRefused(ILogger logger, string sourcePath);

    [LoggerMessage(Level = LogLevel.Error, Message =
        "Usage: /import-rollback policy|config [--delete-source \"<file>\"], or /import-commit [--delete-source \"<file>\"] [--delete-original \"<file>\"]")]
    private static partial void LogUsage(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "This mode runs as LocalSystem only (installer action).")]
    private static partial void LogNotLocalSystem(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Installer transaction committed: snapshots deleted.")]
    private static partial void LogCommitted(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "{SourcePath} deleted (CONFIG_DELETE=1, or local copy of a package).")]
    private static partial void LogSourceDeleted(ILogger logger, string sourcePath);

    [LoggerMessage(Level = LogLevel.Warning, Message =
        "{SourcePath} could not be deleted (changed since the import, link, locked or access denied): delete it by hand, it holds private keys.")]
    private static partial void LogSourceNotDeleted(ILogger logger, string sourcePath);
}
