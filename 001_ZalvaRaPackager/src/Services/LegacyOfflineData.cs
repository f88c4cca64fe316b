using Microsoft.Extensions.Logging;
using System.IO;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// What the offline versions of the Packager left in its folder: their destinations, keys, projects
/// and history lay directly in it. This version keeps only its logs, its settings, its enrolment and
/// a pending code there, so every other entry is theirs; it is removed, never read.
/// </summary>
internal sealed class LegacyOfflineData : ILegacyDataPurger
{
    private readonly string _root;
    private readonly ILogger _logger;

    public LegacyOfflineData(string root, ILogger logger)
    {
        _root = root;
        _logger = logger;
    }

    /// <summary>The entries removed; one that cannot be removed is logged and left.</summary>
    public IReadOnlyList<string> Purge()
    {
        var paths = new PackagerPaths(_root);
        string[] kept = [paths.Logs, paths.Settings, paths.Enrollment, Path.Combine(_root, PendingActivationCode.FileName)];
        var removed = new List<string>();
        if (!Directory.Exists(_root))
        {
            return removed;
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(_root))
        {
            if (kept.Contains(entry, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }

                removed.Add(entry);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.LegacyFolderNotRemoved(_logger, entry, e.GetType().Name);
            }
        }

        return removed;
    }
}
