using System;
using System.Globalization;
using ZalvaRa.Packaging.Api;

namespace ZalvaRa.Packaging.Resources;

/// <summary>
/// What the user is shown when a call to the API fails.
/// </summary>
public static class ApiErrorText
{
    /// <summary>
    /// How an error's key is spelt; an error from the administration API uses
    /// <see cref="AdministrationPrefix"/> instead.
    /// </summary>
    public const string KeyPrefix = "ApiError_";

    /// <summary>
    /// The prefix of the keys of the errors of the <i>administration</i> API.
    /// </summary>
    public const string AdministrationPrefix = "AdminError_";

    /// <summary>
    /// The API's refusal spelt for the user, in the given language; the code when the
    /// catalogue has no words for it.
    /// </summary>
    public static string Describe<T>(ApiAnswer<T> answer, CultureInfo culture, string productName)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // These four statuses have fixed wording and never reach the catalogue lookup by code
        // below; every other status falls through.
        switch (answer.Status)
        {
            case ApiCallStatus.Network:
                return PackagerText.Format(nameof(PackagerStrings.ApiError_Network), culture);

            case ApiCallStatus.InvalidAnswer:
                return PackagerText.Format(nameof(PackagerStrings.ApiError_InvalidAnswer), culture);

            case ApiCallStatus.SignedOut:
                return PackagerText.Format(nameof(PackagerStrings.ApiError_SignedOut), culture);

            case ApiCallStatus.RateLimited:
                return PackagerText.Format(
                    nameof(PackagerStrings.ApiError_trop_de_tentatives),
                    culture,
                    Delay(answer.RetryAfter, culture));
        }

        // A refused source is described with the same sentence as a required VPN.
        var code = answer.Code is "source_refusee" ? "vpn_requis" : answer.Code;

        // The key is probed before formatting so that a code the catalogue lacks falls back to the
        // generic text instead of a missing string.
        if (code is not null && PackagerStrings.ResourceManager.GetString(KeyPrefix + code, culture ?? CultureInfo.CurrentUICulture) is not null)
        {
            return PackagerText.Format(KeyPrefix + code, culture, productName);
        }

        // A null code shows as a dash; the HTTP status uses invariant digits so it reads the same
        // in every language.
        return PackagerText.Format(nameof(PackagerStrings.ApiError_Unknown), culture, answer.Code ?? "—", answer.HttpStatus.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// <see cref="Describe"/> for the administration API, which words some codes its own way:
    /// a key for the code and HTTP status is tried first, then one for the code alone.
    /// </summary>
    public static string DescribeAdministration<T>(ApiAnswer<T> answer, CultureInfo culture, string productName)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // Only a refusal with a known code gets administration wording; anything else is worded as
        // for the ordinary API.
        if (answer.Status == ApiCallStatus.Refused && ApiErrorCodes.IsCode(answer.Code))
        {
            var language = culture ?? CultureInfo.CurrentUICulture;

            // The more specific key wins: for a code with status 409, the key ending "_409" is
            // tried before the one for the code alone.
            foreach (var key in new[] { AdministrationPrefix + answer.Code + "_" + answer.HttpStatus.ToString(CultureInfo.InvariantCulture), AdministrationPrefix + answer.Code })
            {
                if (PackagerStrings.ResourceManager.GetString(key, language) is not null)
                {
                    return PackagerText.Format(key, culture, productName);
                }
            }
        }

        return Describe(answer, culture, productName);
    }

    /// <summary>
    /// The delay before trying again, as a duration a person can read: a moment when it is
    /// unknown, seconds below two minutes, then minutes.
    /// </summary>
    public static string Delay(TimeSpan? delay, CultureInfo culture)
    {
        if (delay is not { TotalSeconds: var seconds })
        {
            return PackagerText.Format(nameof(PackagerStrings.Common_AMoment), culture);
        }

        // Rounded up so a wait is never understated: 90.2 seconds shows 91 seconds, and 125
        // seconds shows 3 minutes.
        return seconds < 120
            ? PackagerText.Format(nameof(PackagerStrings.Common_Seconds), culture, (int)Math.Ceiling(seconds))
            : PackagerText.Format(nameof(PackagerStrings.Common_Minutes), culture, (int)Math.Ceiling(delay.Value.TotalMinutes));
    }
}
