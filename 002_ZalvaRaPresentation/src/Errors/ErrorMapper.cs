/*
 * Turns exceptions and service failure codes into UserError records that carry a localized title,
 * guidance, a primary and optional secondary recovery action, and a technical report.
 * FromException sorts an exception into a code, and each of its branches ends in FromCode.
 * FromCode picks texts and actions from a code table, then calls BuildDetail for the report.
 * BuildDetail runs FormatIssue for each validation issue, so an issue reads the same in the report
 * as where FormatIssue is called directly. Codes missing from the table get the unexpected entry.
 */
using System.Text;
using ZalvaRa.Core.Resources;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Formatting;

namespace ZalvaRa.Presentation.Errors;

/// <summary>Translates transport faults into presentation errors.</summary>
public static class ErrorMapper
{
    /// <summary>Failure code used when native WireGuard material is missing.</summary>
    public const string NativeComponentMissingCode = "native_component_missing";

    /// <summary>Failure code used when a user-selected file cannot be read.</summary>
    public const string FileUnreadableCode = "file_unreadable";

    /// <summary>Failure code used when preferences cannot be saved.</summary>
    public const string PreferencesNotSavedCode = "preferences_not_saved";

    /// <summary>Client-side fallback code for an unexpected exception.</summary>
    public const string UnexpectedCode = "unexpected";

    /// <summary>Translates an exception of established type into an error for display.</summary>
    /// <param name="exception">Exception raised by the service proxy.</param>
    /// <param name="timestamp">Failure time recorded in the report.</param>
    public static UserError FromException(Exception exception, DateTimeOffset timestamp)
    {
        // A null exception throws here instead of reaching the unexpected fallback.
        ArgumentNullException.ThrowIfNull(exception);

        // Transport failures keep the service's own code. When the fault has no Error payload, the
        // issues list is passed as null and the report shows no issue lines.
        if (exception is IpcClientException transport)
        {
            return FromCode(
                transport.Code,
                timestamp,
                transport.Error?.Issues,
                transport.GetType().Name);
        }

        // Native loading or binding failures and cryptographic failures are all reported as
        // missing native material.
        if (exception is DllNotFoundException or
            EntryPointNotFoundException or
            BadImageFormatException or
            System.Security.Cryptography.CryptographicException)
        {
            return FromCode(NativeComponentMissingCode, timestamp, exceptionType: exception.GetType().Name);
        }

        // IOException also matches its subclasses, such as a missing file or directory, so each of
        // them is reported as an unreadable file.
        if (exception is IOException or UnauthorizedAccessException)
        {
            return FromCode(FileUnreadableCode, timestamp, exceptionType: exception.GetType().Name);
        }

        // Any other type becomes the unexpected code, and its runtime type name is kept in the
        // report for support.
        return FromCode(UnexpectedCode, timestamp, exceptionType: exception.GetType().Name);
    }

    /// <summary>Translates a service-side code into an error for display.</summary>
    /// <param name="code">Failure code reported by the service or a fallback value.</param>
    /// <param name="timestamp">Failure time recorded in the report.</param>
    /// <param name="issues">Service-side validation issues; absent for other failures.</param>
    /// <param name="exceptionType">Type of the originating exception, when known.</param>
    public static UserError FromCode(
        string code,
        DateTimeOffset timestamp,
        IReadOnlyList<ValidationIssue>? issues = null,
        string? exceptionType = null)
    {
        // Only null throws. An empty or unknown code falls to the default arm and gets the
        // unexpected texts.
        ArgumentNullException.ThrowIfNull(code);

        // Arms compare exact, case-sensitive strings. The constant arms reuse the public
        // constants, so codes produced by FromException always find their entry. The casts to the
        // nullable kind let arms with a null secondary action share one tuple type. For example,
        // "connection_lost" gets the service-unavailable texts with Retry, then ContactSupport.
        var (title, guidance, action, secondary) = code switch
        {
            "service_unavailable" or "connection_lost" =>
                (Resources.Strings.Error_ServiceUnavailable_Title,
                    Resources.Strings.Error_ServiceUnavailable_Guidance,
                    ErrorActionKind.Retry,
                    (ErrorActionKind?)ErrorActionKind.ContactSupport),

            "server_untrusted" =>
                (Resources.Strings.Error_ServerUntrusted_Title,
                    Resources.Strings.Error_ServerUntrusted_Guidance,
                    ErrorActionKind.Retry,
                    (ErrorActionKind?)ErrorActionKind.ContactSupport),

            "access_denied" =>
                (Resources.Strings.Error_AccessDenied_Title,
                    Resources.Strings.Error_AccessDenied_Guidance,
                    ErrorActionKind.ContactSupport, null),

            "forbidden" =>
                (Resources.Strings.Error_Forbidden_Title,
                    Resources.Strings.Error_Forbidden_Guidance,
                    ErrorActionKind.ContactSupport, null),

            "policy_denied" =>
                (Resources.Strings.Error_PolicyDenied_Title,
                    Resources.Strings.Error_PolicyDenied_Guidance,
                    ErrorActionKind.ContactSupport, null),

            "setting_locked" =>
                (Resources.Strings.Error_SettingLocked_Title,
                    Resources.Strings.Error_SettingLocked_Guidance,
                    ErrorActionKind.OpenSettings, null),

            "package_invalid" or "policy_invalid" or "policy_expired" or
            "policy_signature_invalid" or "policy_rolled_back" or "policy_unavailable" =>
                (Resources.Strings.Error_PolicyProblem_Title,
                    Resources.Strings.Error_PolicyProblem_Guidance,
                    ErrorActionKind.ContactSupport, null),

            "not_found" =>
                (Resources.Strings.Error_NotFound_Title,
                    Resources.Strings.Error_NotFound_Guidance,
                    ErrorActionKind.Dismiss, null),

            "already_exists" =>
                (Resources.Strings.Error_AlreadyExists_Title,
                    Resources.Strings.Error_AlreadyExists_Guidance,
                    ErrorActionKind.Dismiss, null),

            "tunnel_active" =>
                (Resources.Strings.Error_TunnelActive_Title,
                    Resources.Strings.Error_TunnelActive_Guidance,
                    ErrorActionKind.Dismiss, null),

            "validation_failed" =>
                (Resources.Strings.Error_ValidationFailed_Title,
                    Resources.Strings.Error_ValidationFailed_Guidance,
                    ErrorActionKind.Dismiss, null),

            "tunnel_failed" =>
                (Resources.Strings.Error_TunnelFailed_Title,
                    Resources.Strings.Error_TunnelFailed_Guidance,
                    ErrorActionKind.Retry, (ErrorActionKind?)ErrorActionKind.OpenJournal),

            NativeComponentMissingCode =>
                (Resources.Strings.Error_NativeComponentMissing_Title,
                    Resources.Strings.Error_NativeComponentMissing_Guidance,
                    ErrorActionKind.ContactSupport, null),

            FileUnreadableCode =>
                (Resources.Strings.Error_FileUnreadable_Title,
                    Resources.Strings.Error_FileUnreadable_Guidance,
                    ErrorActionKind.Dismiss, null),

            PreferencesNotSavedCode =>
                (Resources.Strings.Error_PreferencesNotSaved_Title,
                    Resources.Strings.Error_PreferencesNotSaved_Guidance,
                    ErrorActionKind.Retry, null),

            _ => (Resources.Strings.Error_Unexpected_Title,
                Resources.Strings.Error_Unexpected_Guidance,
                ErrorActionKind.Retry, (ErrorActionKind?)ErrorActionKind.ContactSupport),
        };

        // The report is built for every code, including the default arm.
        var detail = BuildDetail(code, timestamp, issues, exceptionType);

        return new UserError(code, title, guidance, action, detail, secondary);
    }

    /// <summary>Formats a single service-side validation issue.</summary>
    public static string FormatIssue(ValidationIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);

        // A null key is passed as an empty string, so the localized format always receives its
        // argument.
        var message = LocalizedMessages.Format(issue.Code, issue.Key ?? string.Empty);
        if (issue.Line is { } line and > 0)
        {
            return LocalizedMessages.Format("Conf_LineFormat", line, message);
        }

        return message;
    }

    private static string BuildDetail(
        string code,
        DateTimeOffset timestamp,
        IReadOnlyList<ValidationIssue>? issues,
        string? exceptionType)
    {
        var builder = new StringBuilder();

        builder.AppendLine(LocalizedFormat.Format(Resources.Strings.ErrorDetail_Code, code));
        // The exception line is left out when the caller supplied no type name, as with direct
        // FromCode calls.
        if (exceptionType is not null)
        {
            builder.AppendLine(LocalizedFormat.Format(
                Resources.Strings.ErrorDetail_Exception, exceptionType));
        }

        // The time is converted to UTC and written with the invariant culture, so it reads the
        // same in every locale. For example, 14:30:05 at offset +02:00 is written as 12:30:05Z on
        // that date.
        builder.AppendLine(LocalizedFormat.Format(
            Resources.Strings.ErrorDetail_Time,
            timestamp.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)));

        // A null issue list is treated as empty.
        foreach (var issue in issues ?? [])
        {
            // A null or empty field is shown as "-", so the issue line keeps its field column.
            var field = string.IsNullOrEmpty(issue.Field) ? "-" : issue.Field;
            // Each issue line holds the field, the raw code and the localized text with its line
            // number.
            builder.AppendLine(LocalizedFormat.Format(
                Resources.Strings.ErrorDetail_Issue,
                field,
                issue.Code,
                FormatIssue(issue)));
        }

        // TrimEnd removes the newline left by the last AppendLine, so the report ends with text.
        return builder.ToString().TrimEnd();
    }
}
