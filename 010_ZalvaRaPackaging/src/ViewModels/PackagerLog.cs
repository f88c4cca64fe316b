/*
 * Defines the Packager's structured log lines as source-generated LoggerMessage methods, each with
 * its own event id in the range 2701 to 2709. Most are public and called directly. Two private
 * ones are reached only through wrappers: ApiCall passes its arguments through unchanged, and
 * UnknownConfigurationMembers folds its list into one string first.
 */
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// The Packager's log lines. None carries a secret, a name typed by the operator or an answer's
/// body: only what was called, how it ended, and the identifiers needed to follow it.
/// </summary>
internal static partial class PackagerLog
{
    /// <summary>One call to the management API and how it ended.</summary>
    public static void ApiCall(ILogger logger, string function, ApiCallStatus status, int httpStatus, string? code,
        string? tenant, Guid? id = null)
        => ApiCalled(logger, function, status, httpStatus, code, tenant, id);

    /// <summary>Configuration members the reader does not know, by name only.</summary>
    public static void UnknownConfigurationMembers(ILogger logger, IReadOnlyList<string> members)
    {
        // An empty list writes no line, so a configuration holding only known members leaves
        // nothing in the log.
        if (members.Count > 0)
        {
            // The names fill a single placeholder, joined with ", ", so ["a", "b"] logs as
            // "...does not know: a, b."
            UnknownMembers(logger, string.Join(", ", members));
        }
    }

    /// <summary>
    /// Private, so callers go through ApiCall, where the record id may be left out and defaults to
    /// null.
    /// </summary>
    [LoggerMessage(EventId = 2701, Level = LogLevel.Information, Message = "API call {Function}: {Status}, HTTP {HttpStatus}, code {Code}, tenant {Tenant}, record {Id}.")]
    private static partial void ApiCalled(ILogger logger, string function, ApiCallStatus status, int httpStatus, string? code, string? tenant, Guid? id);

    [LoggerMessage(EventId = 2702, Level = LogLevel.Information, Message = "Enrolment step {Step}: {Status}, HTTP {HttpStatus}, code {Code}.")]
    public static partial void EnrollmentStep(ILogger logger, string step, ApiCallStatus status, int httpStatus, string? code);

    /// <summary>
    /// Logged as a warning, unlike the information-level steps under 2702, so a refusal still shows
    /// when information lines are filtered out.
    /// </summary>
    [LoggerMessage(EventId = 2703, Level = LogLevel.Warning, Message = "Enrolment refused at {Step}: {Reason}.")]
    public static partial void EnrollmentRefused(ILogger logger, string step, string reason);

    [LoggerMessage(EventId = 2704, Level = LogLevel.Information, Message = "Enrolment saved: configuration version {Version}, scope {Scope}, tenant {Tenant}.")]
    public static partial void EnrollmentSaved(ILogger logger, int version, ConfiguratorScope scope, string? tenant);

    /// <summary>
    /// Only the exception's type name is passed, never its message.
    /// </summary>
    [LoggerMessage(EventId = 2705, Level = LogLevel.Warning, Message = "A file operation failed: {ExceptionType}.")]
    public static partial void FileOperationFailed(ILogger logger, string exceptionType);

    [LoggerMessage(EventId = 2706, Level = LogLevel.Information, Message = "Local unlock: {Result}.")]
    public static partial void LocalUnlock(ILogger logger, LocalUnlockResult result);

    [LoggerMessage(EventId = 2707, Level = LogLevel.Information, Message = "One-time secret {Kind}: {Action}.")]
    public static partial void SecretAction(ILogger logger, string kind, string action);

    [LoggerMessage(EventId = 2708, Level = LogLevel.Information, Message = "Tenant chosen: {Tenant}.")]
    public static partial void TenantChosen(ILogger logger, string tenant);

    /// <summary>
    /// Private, so it is reached only through UnknownConfigurationMembers, which skips empty lists.
    /// </summary>
    [LoggerMessage(EventId = 2709, Level = LogLevel.Information, Message = "The configuration holds members this version does not know: {Members}.")]
    private static partial void UnknownMembers(ILogger logger, string members);
}
