namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// The Windows Installer command line, parameterized by the one decision an update must not lose: whether the
/// relaunched desktop start is recorded for the next logon (<c>AUTOSTART</c>).
/// </summary>
public sealed class InstallerCommand
{
    private InstallerCommand(string applicationPath, IReadOnlyList<string> arguments)
    {
        ApplicationPath = applicationPath;
        Arguments = arguments;
        // The application path is quoted like any argument, so a system directory with spaces
        // still names a single program.
        CommandLine = string.Join(' ', new[] { applicationPath }.Concat(arguments).Select(Quote));
    }

    /// <summary>The full path of the MSI runner, inside the given system directory.</summary>
    public string ApplicationPath { get; }

    /// <summary>The arguments, in order, each able to carry spaces.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>The complete command line a process creation interface may take.</summary>
    public string CommandLine { get; }

    /// <summary>A verbose, fully unattended installation of the package being upgraded.</summary>
    /// <param name="autoStart">Passed to the installer as <c>AUTOSTART=1</c> when true and <c>AUTOSTART=0</c> otherwise.</param>
    /// <exception cref="ArgumentException">The system directory, the package or the log is not a plain, safe local path.</exception>
    public static InstallerCommand ForUpgrade(string systemDirectory, string packagePath, string logPath, bool autoStart)
    {
        RequireSafePath(systemDirectory, nameof(systemDirectory));
        RequireSafePath(packagePath, nameof(packagePath));
        RequireSafePath(logPath, nameof(logPath));
        if (!packagePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The package must be a .msi file.", nameof(packagePath));
        }

        return new(
            Path.Combine(systemDirectory, "msiexec.exe"),
            ["/i", packagePath, "/qn", "/norestart", "/l*v", logPath, autoStart ? "AUTOSTART=1" : "AUTOSTART=0"]);
    }

    private static void RequireSafePath(string path, string parameterName)
    {
        ArgumentException.ThrowIfNullOrEmpty(path, parameterName);
        // Fully qualified and not UNC keeps the installer reading and writing local files. With no
        // quote and no trailing backslash, wrapping in quotes is enough; a final backslash would
        // escape the closing quote.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.EndsWith('\\')
            || path.Any(character => character is '"' || char.IsControl(character)) || path.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A full local path without quote, control character, '..' nor trailing backslash is required.", parameterName);
        }
    }

    /// <summary>Quotes an empty argument or one containing a space or tab; the paths are checked to hold no quote and end in no backslash.</summary>
    private static string Quote(string argument)
    {
        // Only spaces and tabs split arguments here; paths have already been checked to hold no
        // quote, and the fixed switches hold none.
        if (argument.Length > 0 && !argument.Any(static character => character is '\t' or ' '))
        {
            return argument;
        }

        return new System.Text.StringBuilder(argument.Length + 2).Append('"').Append(argument).Append('"').ToString();
    }
}
