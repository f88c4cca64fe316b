/*
 * Maps journal entry codes to filter categories and to localized sentences. Templates are filled
 * with the tunnel name and a localized cause, source or error title. Unknown codes still produce a
 * sentence that shows the raw code.
 */
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Resources;
using Strings = ZalvaRa.Presentation.Resources.Strings;

namespace ZalvaRa.Presentation.Formatting;

/// <summary>Display text and classification of event-journal entries.</summary>
public static class JournalText
{
    public static IReadOnlyList<string> ConnectionCodes { get; } = new[]
    {
        "connected", "disconnected", "lost", "resumed",
    };

    /// <summary>
    /// "lost" is in both lists, so a lost-connection entry passes both the Connections and the
    /// Errors filter; matching is ordinal, so case must match exactly.
    /// </summary>
    public static IReadOnlyList<string> ErrorCodes { get; } = new[] { "error", "lost" };

    /// <summary>True for the entries the "Connections" filter keeps.</summary>
    public static bool IsConnection(string code) => ConnectionCodes.Contains(code, StringComparer.Ordinal);

    /// <summary>True for the entries the "Errors" filter keeps.</summary>
    public static bool IsError(string code) => ErrorCodes.Contains(code, StringComparer.Ordinal);

    /// <summary>Localized sentence for a journal entry.</summary>
    public static string Describe(JournalEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Blank or whitespace-only names fall back to the unnamed-tunnel text.
        string tunnel = string.IsNullOrWhiteSpace(entry.TunnelName) ? Strings.Journal_UnnamedTunnel : entry.TunnelName;

        // Codes not listed here, including ones that differ only in casing, reach the fallback
        // that shows the raw code inside the unknown template.
        return entry.Code switch
        {
            "connected" => LocalizedFormat.Format(Strings.Journal_Connected, tunnel),
            "disconnected" => LocalizedFormat.Format(Strings.Journal_Disconnected, tunnel, CauseOf(entry.Cause)),
            "lost" => LocalizedFormat.Format(Strings.Journal_Lost, tunnel, ErrorTitleOf(entry.ErrorCode)),
            "resumed" => LocalizedFormat.Format(Strings.Journal_Resumed, tunnel),
            "error" => LocalizedFormat.Format(Strings.Journal_Error, tunnel, ErrorTitleOf(entry.ErrorCode)),
            "update" => LocalizedFormat.Format(Strings.Journal_Update, entry.Version ?? "-"),
            "policyReceived" => LocalizedFormat.Format(Strings.Journal_PolicyReceived, SourceOf(entry.Source)),
            _ => LocalizedFormat.Format(Strings.Journal_Unknown, entry.Code),
        };
    }

    public static string CauseOf(string? cause) => cause switch
    {
        "user" => Strings.Journal_CauseUser,
        "lost" => Strings.Journal_CauseLost,
        "error" => Strings.Journal_CauseError,
        "stopped" => Strings.Journal_CauseStopped,
        _ => Strings.Journal_CauseUnknown,
    };

    /// <summary>
    /// An unrecognized or null source reuses the unknown-cause text.
    /// </summary>
    public static string SourceOf(string? source) => source switch
    {
        "default" => Strings.Journal_SourceDefault,
        "local" => Strings.Journal_SourceLocal,
        "managed" => Strings.Journal_SourceManaged,
        "remote" => Strings.Journal_SourceRemote,
        "restrictive" => Strings.Journal_SourceRestrictive,
        _ => Strings.Journal_CauseUnknown,
    };

    /// <summary>
    /// Error titles come from ErrorMapper; only Title is read, so a fixed Unix-epoch time is passed
    /// as the second argument, and a null code gives the unknown-cause text.
    /// </summary>
    private static string ErrorTitleOf(string? code) => code is null
        ? Strings.Journal_CauseUnknown
        : ErrorMapper.FromCode(code, DateTimeOffset.UnixEpoch).Title;
}
