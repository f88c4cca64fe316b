/*
 * Two sets of string constants, session end causes and journal event codes, each with an All list
 * and an IsKnown check. IsKnown returns false for null and otherwise tests membership in All with
 * ordinal, case-sensitive comparison.
 */
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;

namespace ZalvaRa.Ipc;

public static class SessionEndCauses
{
    public const string User = "user";
    public const string Lost = "lost";
    public const string Error = "error";
    public const string Stopped = "stopped";

    public static IReadOnlyList<string> All { get; } = [User, Lost, Error, Stopped];

    /// <summary>
    /// Example: "user" is known, but "User" is not.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value is not null && All.Contains(value, StringComparer.Ordinal);
}

public static class JournalEventCodes
{
    public const string Connected = "connected";
    public const string Disconnected = "disconnected";
    public const string Lost = "lost";
    public const string Resumed = "resumed";
    public const string Error = "error";
    public const string Update = "update";
    public const string PolicyReceived = "policyReceived";

    /// <summary>
    /// "lost" and "error" also appear in SessionEndCauses, but each class checks only its own list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [
        Connected,
        Disconnected,
        Lost,
        Resumed,
        Error,
        Update,
        PolicyReceived
    ];

    public static bool IsKnown(string? value) =>
        value is not null && All.Contains(value, StringComparer.Ordinal);
}
