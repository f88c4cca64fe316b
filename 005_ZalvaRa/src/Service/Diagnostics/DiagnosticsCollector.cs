/*
 * Builds a diagnostics archive from a caller-supplied summary, the history JSON files and recent
 * log files, all under one shared byte budget. Collect writes system.json first, then calls
 * CollectHistory, then walks the logs folder, passing the remaining budget along by reference so
 * history reads shrink what the logs may use. Each source is read from its tail, decoded, added
 * under a folder prefix, and its byte buffer is zeroed. Log entry names go through SafeName.
 */
using System.Text;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Diagnostics;

/// <summary>Read-only diagnostics source with hard size budgets.</summary>
public sealed class DiagnosticsCollector
{
    /// <summary>
    /// Cap for a single file's tail; each read asks for the smaller of this and the budget still
    /// left.
    /// </summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Shared across history and logs; once history uses 10 MB, logs get at most 6 MB in total.
    /// </summary>
    public const int MaxTotalBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Counts only logs whose name lacks the "update-" prefix; update logs are limited only by the
    /// 24-file window and the budget.
    /// </summary>
    public const int MaxServiceLogs = 14;
    public static IReadOnlyList<string> HistoryFiles { get; } = ["sessions.json", "events.json"];
    private readonly string _logsFolder;
    private readonly string? _historyFolder;

    public DiagnosticsCollector(string logsFolder, string? historyFolder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsFolder);
        _logsFolder = Path.GetFullPath(logsFolder);
        // A null history folder turns history collection off without failing.
        _historyFolder = historyFolder is null ? null : Path.GetFullPath(historyFolder);
    }

    /// <summary>
    /// Returns how many history and log entries the archive accepted; system.json is not counted.
    /// </summary>
    public int Collect(DiagnosticArchiveBuilder archive, string summaryJson)
    {
        ArgumentNullException.ThrowIfNull(archive);
        archive.Add("system.json", summaryJson ?? "{}");
        long remaining = MaxTotalBytes;
        int copied = CollectHistory(archive, ref remaining);
        if (!Directory.Exists(_logsFolder)) return copied;
        // Reparse points are skipped so links are never followed; newest-first order means
        // trimming drops the oldest logs.
        var files = new DirectoryInfo(_logsFolder).EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
            .Where(static file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .OrderByDescending(static file => file.LastWriteTimeUtc).Take(24);
        int serviceFiles = 0;
        foreach (var file in files)
        {
            bool update = file.Name.StartsWith("update-", StringComparison.OrdinalIgnoreCase);
            // The counter grows for every service log seen, so the fifteenth and later are skipped
            // even when budget remains.
            if (!update && ++serviceFiles > MaxServiceLogs) continue;
            if (remaining <= 0) break;
            // The cast cannot overflow because the value never exceeds MaxFileBytes.
            var read = SourceFileReader.ReadTail(file.FullName, (int)Math.Min(MaxFileBytes, remaining));
            byte[]? bytes = read.Content;
            if (bytes is null) continue;
            remaining -= bytes.Length;
            // The reader reports UTF-16 LE content; anything else is decoded as UTF-8.
            string text = (read.IsUtf16Le ? Encoding.Unicode : Encoding.UTF8).GetString(bytes);
            Array.Clear(bytes);
            if (archive.Add((update ? "updates/" : "service/") + SafeName(file.Name), text)) copied++;
        }
        return copied;
    }

    private int CollectHistory(DiagnosticArchiveBuilder archive, ref long budget)
    {
        if (_historyFolder is null || !Directory.Exists(_historyFolder)) return 0;
        int copied = 0;
        foreach (string name in HistoryFiles)
        {
            if (budget <= 0) break;
            byte[]? bytes = SourceFileReader.ReadTail(Path.Combine(_historyFolder, name), (int)Math.Min(MaxFileBytes, budget)).Content;
            if (bytes is null) continue;
            budget -= bytes.Length;
            string text = Encoding.UTF8.GetString(bytes);
            Array.Clear(bytes);
            if (archive.Add("history/" + name, text)) copied++;
        }
        return copied;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-' and '_' from the stem, mapping other characters to
    /// '_', so "update 1.2.log" becomes "update_1_2.log". An empty stem gives "log.log", and stems
    /// are cut to 60 characters.
    /// </summary>
    public static string SafeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var builder = new StringBuilder();
        string stem = Path.GetFileNameWithoutExtension(name);
        foreach (char c in stem)
            builder.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        string safe = builder.Length == 0 ? "log" : builder.ToString();
        if (safe.Length > 60) safe = safe[..60];
        return safe + ".log";
    }
}
