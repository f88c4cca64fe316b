/*
 * Runs a tunnel inside the service process once the configuration path passes every check. It
 * returns 2 for a rejected or missing path, or when the reparse-point check throws IOException.
 * Otherwise it returns 0 if the tunnel run reports success and 1 if not.
 */
using System.Runtime.Versioning;
using ZalvaRa.Platform.Windows.Native;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Platform.Windows.Services;

/// <summary>
/// Entry point used when the process is started through the <c>/service</c> switch by the
/// service control manager.
/// </summary>
public static class TunnelServiceHost
{
    public const string ConfigurationExtension = ".conf.dpapi";

    public static int Run(string configurationPath, string activeDirectory)
    {
        if (!IsAcceptedPath(configurationPath, activeDirectory) || !File.Exists(configurationPath))
        {
            return 2;
        }

        try
        {
            WindowsProtectedFileSystem.EnsureNoReparsePoint(configurationPath);
        }
        catch (IOException)
        {
            return 2;
        }

        return TunnelDll.RunTunnelService(configurationPath) ? 0 : 1;
    }

    /// <summary>
    /// Accepts only a fully qualified path already in normalized form that ends in
    /// ConfigurationExtension, names a valid tunnel and lies directly in activeDirectory. For
    /// example, C:\Data\Active\home.conf.dpapi with activeDirectory C:\Data\Active\ gives the
    /// tunnel name "home" and the directory C:\Data\Active, which matches once the trailing
    /// separator is trimmed.
    /// </summary>
    public static bool IsAcceptedPath(string configurationPath, string activeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(activeDirectory);

        if (string.IsNullOrWhiteSpace(configurationPath) || !Path.IsPathFullyQualified(configurationPath))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(configurationPath);
        // If GetFullPath changes the string, the input held forms such as "." or ".." segments,
        // and it is rejected.
        if (!string.Equals(fullPath, configurationPath, StringComparison.OrdinalIgnoreCase)
            || !fullPath.EndsWith(ConfigurationExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fileName = Path.GetFileName(fullPath);
        var description = fileName[..^ConfigurationExtension.Length];
        var directory = Path.GetDirectoryName(fullPath);
        var active = Path.TrimEndingDirectorySeparator(Path.GetFullPath(activeDirectory));

        // A colon in the file name is refused because Windows reads it as a stream separator.
        return ZalvaRa.Core.Tunnels.TunnelName.IsValid(description)
            && !fileName.Contains(':', StringComparison.Ordinal)
            && string.Equals(directory, active, StringComparison.OrdinalIgnoreCase);
    }
}
