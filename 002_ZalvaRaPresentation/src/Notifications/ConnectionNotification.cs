/*
 * Carries a planned connection toast as resource keys plus a tunnel name and error code, and
 * resolves the localized title and message text only when they are read.
 */
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Resources;
using Strings = ZalvaRa.Presentation.Resources.Strings;

namespace ZalvaRa.Presentation.Notifications;

public sealed record ConnectionNotification(
    ConnectionNotificationKind Kind,
    string TitleKey,
    string MessageKey,
    string TunnelName,
    string? ErrorCode = null)
{
    /// <summary>True for the "connection lost" message.</summary>
    public bool IsWarning => string.Equals(MessageKey, "Notify_LostMessage", StringComparison.Ordinal);

    public bool IsError => Kind == ConnectionNotificationKind.Error;

    public string Title => TextOf(TitleKey);

    public string Message
    {
        get
        {
            string tunnel = string.IsNullOrWhiteSpace(TunnelName) ? Strings.Journal_UnnamedTunnel : TunnelName;
            // Every message template receives the tunnel as {0} and the cause as {1}; a null error
            // code gives the unknown-cause text.
            string cause = ErrorCode is null
                ? Strings.Journal_CauseUnknown
                : ErrorMapper.FromCode(ErrorCode, DateTimeOffset.UnixEpoch).Title;
            return LocalizedFormat.Format(TextOf(MessageKey), tunnel, cause);
        }
    }

    /// <summary>
    /// A key missing from the resources is shown as the key itself.
    /// </summary>
    private static string TextOf(string key)
        => Strings.ResourceManager.GetString(key, Strings.Culture ?? System.Globalization.CultureInfo.CurrentUICulture)
           ?? key;
}
