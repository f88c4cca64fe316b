using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// One level of rollback around a mutating installer step. The step takes one of these
/// before it changes anything. The caller calls <see cref="RestoreAsync"/> when the step
/// fails, or <see cref="Discard"/> when it committed.
///
/// The snapshot is shallow: it captures only the files this step may touch. These are the
/// imported tunnels, the policy state and the known files in the storage root. Each is
/// copied into the backup folder and listed in a manifest for the step.
/// </summary>
public sealed partial class InstallerSnapshot
{
    public const string PolicyStep = "policy";
    public const string ConfigStep = "config";

    private const string ManifestExtension = ".manifest";
    private const string CopyExtension = ".bak";

    private readonly WindowsDataPaths _paths;
    private readonly IProtectedFileSystem _fileSystem;
    private readonly ILogger<InstallerSnapshot> _logger;

    public InstallerSnapshot(WindowsDataPaths paths, IProtectedFileSystem fileSystem, ILogger<InstallerSnapshot> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(logger);

        _paths = paths;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Policy" is rejected.
    /// </summary>
    public static bool IsStep(string step) => step == PolicyStep || step == ConfigStep;

    private const string TunnelServiceExtension = ".conf.dpapi";

    public async Task SaveAsync(string step, CancellationToken cancellationToken)
    {
        RequireStep(step);

        _fileSystem.EnsureDirectory(_paths.Backup);
        if (_fileSystem.ListFiles(_paths.Backup, step + ManifestExtension).Count > 0)
        {
            LogStaleSnapshot(_logger, step);
        }

        // Clears every file with this step's prefix before copying, so copies left by an earlier
        // save cannot be mixed with the new numbering or outlive the new manifest.
        Discard(step);

        StringBuilder manifest = new();
        int files = 0;
        foreach (string relative in TrackedFiles())
        {
            byte[]? content = await _fileSystem.ReadAsync(Path.Combine(_paths.Root, relative), cancellationToken).ConfigureAwait(false);
            // An absent file gets no copy and no manifest entry. A restore then deletes the file
            // if the step created it.
            if (content is null)
            {
                continue;
            }

            await _fileSystem.WriteAsync(CopyPath(step, files), content, cancellationToken).ConfigureAwait(false);
            // Each manifest line is the copy index, a tab and the relative path, for example
            // "0\tTunnels\a.conf.dpapi". That entry's copy is "policy.0.bak" for the policy step.
            manifest.Append(files.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(relative).Append('\n');
            files++;
        }

        // The manifest makes a partially written copy distinguishable from an absent file:
        // a restore that finds a manifest entry with no copy knows the snapshot is torn.
        await _fileSystem.WriteAsync(ManifestPath(step), Encoding.UTF8.GetBytes(manifest.ToString()), cancellationToken).ConfigureAwait(false);
        LogSaved(_logger, step, files);
    }

    /// <summary>
    /// Single-level restore.
    /// Returns the number of files that could not be restored, so the caller can report an
    /// installation that needs repair instead of one that is silently broken.
    /// </summary>
    public async Task<int> RestoreAsync(string step, CancellationToken cancellationToken)
    {
        RequireStep(step);

        byte[]? manifest;
        try
        {
            manifest = await _fileSystem.ReadAsync(ManifestPath(step), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            LogRestoreFailed(_logger, step, "manifest", exception.GetType().Name);
            // An unreadable manifest counts as one failure, so the caller does not treat the
            // install as clean. The snapshot is left in place for a retry.
            return 1;
        }

        if (manifest is null)
        {
            LogNothingToRestore(_logger, step);
            // No manifest means no save ran for this step, so there is nothing to undo.
            return 0;
        }

        // Paths compare case-insensitively. If two lines name the same path, the later index wins.
        Dictionary<string, int> saved = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in Encoding.UTF8.GetString(manifest).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split('\t');
            // With NumberStyles.None, a sign, a space or any other non-digit makes the line be
            // skipped.
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                continue;
            }

            // Only paths the snapshot actually tracks are restored, so a forged or corrupted
            // entry does not become an arbitrary write under the storage root.
            if (!IsTracked(parts[1]))
            {
                continue;
            }

            saved[parts[1]] = index;
        }

        int failures = 0;

        // A current tracked file that is not in the snapshot is removed. The original tree
        // had no such path.
        foreach (string relative in TrackedFiles().Where(relative => !saved.ContainsKey(relative)).ToArray())
        {
            // A failed delete is counted and logged, and restoring the other files goes on.
            failures += Try(step, relative, () => _fileSystem.Delete(Path.Combine(_paths.Root, relative)));
        }

        foreach ((string relative, int index) in saved)
        {
            try
            {
                byte[]? content = await _fileSystem.ReadAsync(CopyPath(step, index), cancellationToken).ConfigureAwait(false);
                if (content is null)
                {
                    failures++;
                    LogRestoreFailed(_logger, step, relative, "missing copy");
                    continue;
                }

                string destination = Path.Combine(_paths.Root, relative);
                // The tracked folder may have been removed since the save, so it is created again
                // before the write.
                _fileSystem.EnsureDirectory(Path.GetDirectoryName(destination));
                await _fileSystem.WriteAsync(destination, content, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsFileFailure(exception))
            {
                failures++;
                LogRestoreFailed(_logger, step, relative, exception.GetType().Name);
            }
        }

        // Discard only on full success: a retry of a failed restore must still find the
        // snapshot, otherwise the second attempt restores nothing and reports a clean install.
        if (failures == 0)
        {
            Discard(step);
        }

        LogRestored(_logger, step, saved.Count, failures);
        return failures;
    }

    public void Discard(string? step = null)
    {
        try
        {
            foreach (string name in _fileSystem.ListFiles(_paths.Backup, string.Empty))
            {
                // A null step removes every backup file. The trailing dot keeps one step's prefix
                // from matching a longer name.
                if (step is null || name.StartsWith(step + ".", StringComparison.OrdinalIgnoreCase))
                {
                    _fileSystem.Delete(Path.Combine(_paths.Backup, name));
                }
            }
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            LogDiscardFailed(_logger, exception.GetType().Name);
        }
    }

    /// <summary>
    /// Works on the folder directly, without the protected file system, and removes files of every
    /// step. For example, with an age of 7 days, a file last written 8 days before nowUtc is
    /// deleted. The first IO or access error ends the sweep, and the count covers only files
    /// deleted before it.
    /// </summary>
    public static int PurgeStale(string backupFolder, TimeSpan age, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFolder);

        int deleted = 0;
        try
        {
            if (!Directory.Exists(backupFolder))
            {
                return 0;
            }

            foreach (string file in Directory.EnumerateFiles(backupFolder))
            {
                if (nowUtc - File.GetLastWriteTimeUtc(file) > age)
                {
                    File.Delete(file);
                    deleted++;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Purging is best effort.
        }

        return deleted;
    }

    private List<string> TrackedFiles()
    {
        List<string> files = [];

        // Restore joins each entry to the storage root, so a folder is recorded by its last path
        // segment only, for example "Tunnels\a.conf.dpapi".
        string tunnels = Path.GetFileName(_paths.Tunnels);
        files.AddRange(_fileSystem.ListFiles(_paths.Tunnels, TunnelServiceExtension).Select(name => Path.Combine(tunnels, name)));

        string policy = Path.GetFileName(_paths.PolicyState);
        files.AddRange(_fileSystem.ListFiles(_paths.PolicyState, string.Empty).Select(name => Path.Combine(policy, name)));

        // The name is used as the listing pattern, so a nonempty result means the root file
        // currently exists.
        foreach (string file in WindowsDataPaths.RootFileNames.Where(name => _fileSystem.ListFiles(_paths.Root, name).Count > 0))
        {
            files.Add(file);
        }

        return files;
    }

    private bool IsTracked(string relative)
    {
        string directory = Path.GetDirectoryName(relative) ?? string.Empty;
        string name = Path.GetFileName(relative);

        // Path.Combine would accept a rooted relative, so the snapshot's own scheme is the
        // allowlist rather than the API's basic sanity checks.
        if (name.Length == 0 || name.Contains("..", StringComparison.Ordinal) || relative.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }

        if (directory.Length > 0)
        {
            return string.Equals(directory, Path.GetFileName(_paths.Tunnels), StringComparison.OrdinalIgnoreCase)
                || string.Equals(directory, Path.GetFileName(_paths.PolicyState), StringComparison.OrdinalIgnoreCase);
        }

        // A path with no folder part must be one of the known root file names.
        return WindowsDataPaths.RootFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private string ManifestPath(string step) => Path.Combine(_paths.Backup, step + ManifestExtension);

    /// <summary>
    /// Index 3 of the config step gives "config.3.bak".
    /// </summary>
    private string CopyPath(string step, int index) => Path.Combine(_paths.Backup, string.Create(CultureInfo.InvariantCulture, $"{step}.{index}{CopyExtension}"));

    private int Try(string step, string relative, Action action)
    {
        try
        {
            action();
            return 0;
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            LogRestoreFailed(_logger, step, relative, exception.GetType().Name);
            return 1;
        }
    }

    private static void RequireStep(string step)
    {
        if (!IsStep(step))
        {
            throw new ArgumentException("Unknown installer step.", nameof(step));
        }
    }

    /// <summary>
    /// Cancellation is counted as a file failure, so a cancelled restore reports failures and keeps
    /// its snapshot instead of throwing. Save catches nothing, so a failed or cancelled save throws
    /// and writes no manifest.
    /// </summary>
    private static bool IsFileFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or CryptographicException or OperationCanceledException;

    [LoggerMessage(Level = LogLevel.Information, Message = "Installer snapshot {Step} saved ({FileCount} files).")]
    private static partial void LogSaved(ILogger logger, string step, int fileCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A previous installer snapshot {Step} was neither committed nor rolled back: replaced.")]
    private static partial void LogStaleSnapshot(ILogger logger, string step);

    [LoggerMessage(Level = LogLevel.Information, Message = "Installer snapshot {Step} restored ({FileCount} files, {Failures} failures).")]
    private static partial void LogRestored(ILogger logger, string step, int fileCount, int failures);

    [LoggerMessage(Level = LogLevel.Information, Message = "No installer snapshot {Step}: nothing was written by this step.")]
    private static partial void LogNothingToRestore(ILogger logger, string step);

    [LoggerMessage(Level = LogLevel.Error, Message = "Installer snapshot {Step}: {Path} could not be restored ({Reason}).")]
    private static partial void LogRestoreFailed(ILogger logger, string step, string path, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Installer snapshots could not be deleted ({ExceptionType}).")]
    private static partial void LogDiscardFailed(ILogger logger, string exceptionType);
}
