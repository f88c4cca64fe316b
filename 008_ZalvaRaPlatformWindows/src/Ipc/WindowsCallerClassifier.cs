using ZalvaRa.Platform.Ipc;
namespace ZalvaRa.Platform.Windows.Ipc;
/// <summary>
/// Maps the identity of a UI control pipe client into the peer role the contract check works with.
/// </summary>
public static class WindowsCallerClassifier
{
    /// <summary>The SID of the built-in Administrators group.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>The SID of the interactive logon group.</summary>
    public const string InteractiveSid = "S-1-5-4";

    /// <summary>The SID of the Local System account.</summary>
    public const string LocalSystemSid = "S-1-5-18";

    /// <summary>True when the SID list contains the SID, compared case-insensitively.</summary>
    private static bool Contains(IReadOnlyCollection<string> sids, string sid)
        => sids.Contains(sid, StringComparer.OrdinalIgnoreCase);

    /// <summary>Classifies a caller from the SIDs of its access token.</summary>
    /// <remarks>
    /// Local System is both administrative and interactive. Otherwise a caller is
    /// administrative when its token carries the Administrators group, enabled or deny-only,
    /// and interactive when the interactive logon group is enabled.
    /// </remarks>
    public static IpcPeer Classify(CallerTokenInfo token, int processId)
    {
        ArgumentNullException.ThrowIfNull(token);
        var isSystem = string.Equals(token.UserSid, LocalSystemSid, StringComparison.OrdinalIgnoreCase);
        // A filtered administrator token has Administrators as deny-only; it still counts as
        // administrative here, so elevation state does not change the role.
        var administrative = isSystem || Contains(token.EnabledGroupSids, AdministratorsSid)
            || Contains(token.DenyOnlyGroupSids, AdministratorsSid);
        // Only the enabled group list is consulted for interactive; a deny-only interactive SID
        // does not grant it.
        var interactive = isSystem || Contains(token.EnabledGroupSids, InteractiveSid);
        return new IpcPeer(token.UserSid, processId, administrative, interactive);
    }
}
