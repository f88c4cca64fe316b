using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli;

/// <summary>A failure as the CLI reports it: its code, the process exit code and the user's text.</summary>
internal sealed record CliError(string Code, int ExitCode, string Message, IReadOnlyList<ValidationIssue>? Issues = null);

/// <summary>
/// Turns the service's and the client's failure codes into errors for the user. Exit codes:
/// 1 failure, 2 usage, 3 service unreachable, 4 refused, 5 not found, 6 conflict, 7 invalid input,
/// 130 cancelled.
/// </summary>
internal static class CliErrors
{
    public static CliError FromCode(string code, CliText text, IReadOnlyList<ValidationIssue>? issues)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(text);

        // Several codes share one message where the user's recovery path is the same; codes not
        // listed here fall to the unexpected message.
        var (key, exitCode) = code switch
        {
            "service_unavailable" or "connection_lost" => ("Error_ServiceUnavailable", 3),
            "server_untrusted" => ("Error_ServerUntrusted", 3),
            "access_denied" => ("Error_AccessDenied", 3),
            "forbidden" => ("Error_Forbidden", 4),
            "policy_denied" or "tunnel_locked" => ("Error_PolicyDenied", 4),
            "setting_locked" => ("Error_SettingLocked", 4),
            "package_invalid" or "policy_invalid" or "policy_expired" or
            "policy_signature_invalid" or "policy_rolled_back" or "policy_unavailable" => ("Error_PolicyProblem", 1),
            "not_found" => ("Error_NotFound", 5),
            "already_exists" => ("Error_AlreadyExists", 6),
            "tunnel_active" => ("Error_TunnelActive", 6),
            "validation_failed" or "invalid_request" => ("Error_ValidationFailed", 7),
            "tunnel_failed" => ("Error_TunnelFailed", 1),
            _ => ("Error_Unexpected", 1),
        };
        return new CliError(code, exitCode, text.Get(key), issues);
    }

    /// <summary>An error the CLI finds itself, with its own exit code and text.</summary>
    public static CliError Local(string code, int exitCode, string message) => new(code, exitCode, message);
}
