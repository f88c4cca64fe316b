/*
 * Turns the outcome codes of profile imports, account lookups and diagnostic submissions into
 * localized user messages. Each code selects a resource string. Codes whose template needs details
 * also get the host, tunnel list, retry delay, HTTP status, reference or product name, with
 * placeholders where the service left a field null. Any code not listed yields a generic failure
 * text instead of an exception.
 */
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Resources;
using Strings = ZalvaRa.Presentation.Resources.Strings;

namespace ZalvaRa.Presentation.Formatting;

/// <summary>Localized sentences for IPC results the service reports only as a code.</summary>
public static class OutcomeMessages
{
    /// <summary>User-facing outcome of a profile import or account lookup.</summary>
    public static string Of(ProfileResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A missing host is shown as "-" in the sentences that mention it.
        string host = result.Host ?? "-";
        // Tunnel names are joined with comma-space for the imported and updated sentences.
        string tunnels = string.Join(", ", result.Tunnels);

        // Codes are compared exactly, so an outcome in different casing falls through to the
        // generic invalid message.
        return result.Outcome switch
        {
            "imported" => LocalizedFormat.Format(Strings.Profile_Imported, tunnels),
            "updated" => LocalizedFormat.Format(Strings.Profile_Updated, tunnels),
            "up_to_date" => Strings.Profile_UpToDate,
            "update_pending" => Strings.Profile_UpdatePending,
            "device_unknown" => Strings.Profile_DeviceUnknown,
            "key_refused" => Strings.Profile_KeyRefused,
            "serial_refused" => Strings.Profile_SerialRefused,
            "update_changed" => Strings.Profile_UpdateChanged,
            "key_attempts_limited" => LocalizedFormat.Format(Strings.Profile_KeyAttemptsLimited,
                result.RetryAfterSeconds ?? 60),
            "import_restricted" => Strings.Profile_ImportRestricted,
            "not_a_package" => Strings.Profile_NotAPackage,
            "no_key" => Strings.Profile_NoKey,
            "key_invalid" => Strings.Profile_KeyInvalid,
            "key_wrong_product" => Strings.Profile_KeyWrongProduct,
            "key_revoked" => LocalizedFormat.Format(Strings.Profile_KeyRevoked, host),
            "forbidden" => LocalizedFormat.Format(Strings.Profile_Forbidden, host,
                result.HttpStatus ?? 0),
            "key_incorrect" => LocalizedFormat.Format(Strings.Profile_KeyIncorrect, host),
            "network" => LocalizedFormat.Format(Strings.Profile_Network, host),
            "signature_invalid" => Strings.Profile_SignatureInvalid,
            "store_failed" => Strings.Profile_StoreFailed,
            "unavailable" => Strings.Profile_Unavailable,
            "rate_limited" => LocalizedFormat.Format(Strings.Profile_RateLimited,
                result.RetryAfterSeconds ?? 60),
            _ => Strings.Profile_Invalid, // unknown codes
        };
    }

    /// <summary>
    /// Only imported, updated, up_to_date and update_pending count as success, so a pending update
    /// is not a failure; every other code, known or not, returns false.
    /// </summary>
    public static bool IsSuccess(ProfileResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return result.Outcome is
            "imported" or "updated"
            or "up_to_date" or "update_pending";
    }

    /// <summary>User-facing outcome of a diagnostic package submission.</summary>
    public static string Of(DiagnosticsReceipt receipt, string productName)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        string host = receipt.Host ?? "-";
        // A missing retry delay is shown as 60 seconds, the same fallback used for profile
        // results.
        int retryAfter = receipt.RetryAfterSeconds ?? 60;

        // Only the unavailable, unsupported and certificate messages name the product; a sent
        // receipt without a reference shows "-" in its place.
        return receipt.Code switch
        {
            "diag_sent" => LocalizedFormat.Format(Strings.Diag_Sent, receipt.Reference ?? "-"),
            "diag_no_consent" => Strings.Diag_NoConsent,
            "diag_unavailable" => LocalizedFormat.Format(Strings.Diag_Unavailable, productName),
            "diag_too_large" => Strings.Diag_TooLarge,
            "diag_unsupported" => LocalizedFormat.Format(Strings.Diag_Unsupported, productName),
            "diag_invalid" => Strings.Diag_Invalid,
            "diag_rate_limited" => LocalizedFormat.Format(Strings.Diag_RateLimited, retryAfter),
            "diag_quota" => LocalizedFormat.Format(Strings.Diag_Quota, retryAfter),
            "diag_certificate" => LocalizedFormat.Format(Strings.Diag_Certificate, host, productName),
            "diag_network" => LocalizedFormat.Format(Strings.Diag_Network, host),
            _ => Strings.Diag_Failed, // unknown codes
        };
    }
}
