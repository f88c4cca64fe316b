using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Tells the screens which features may be offered, BEFORE the call, from
/// what the server declared at enrolment, so a screen can decide and explain
/// ahead of time instead of surfacing a refusal afterwards.
///
/// The server decides regardless; a control shown disabled is a hint, a
/// refused call is the real answer, and the screens still present that
/// refusal legibly.
/// </summary>
public static class FeatureGate
{
    /// <summary>The API codes that mark an answer as a refusal of the right.</summary>
    public static readonly IReadOnlyList<string> RefusalCodes =
    [
        "acces_refuse", "client_refuse", "tenant_requis",
        "tenant_refuse", "interdit",
    ];

    /// <summary>
    /// Whether the configurator may use this feature right now, and, when it
    /// may not, the reason.
    /// </summary>
    public static bool IsAllowed(PackagerSession session, string feature, out string reason)
    {
        // Both arguments are checked before any state is read, so a null session or key fails at
        // the call rather than as a blank reason on screen.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(feature);
        var culture = session.Environment.Culture;
        string? denial = null;
        // The checks run in this order and only the first failure is reported: not signed in, then
        // no tenant, then the declared capability, then a server refusal.
        if (!session.IsSignedIn)
        {
            denial = "Capability_NotEnrolled";
        }
        else if (!session.Tenants.HasTenant)
        {
            denial = "Capability_NoTenant";
        }
        else if (!Allows(session.Capabilities, feature, out var denied))
        {
            denial = denied;
        }
        else if (session.IsRefusedByServer(feature))
        {
            denial = "Capability_RefusedByServer";
        }

        // The reason is localized only on denial; an allowed feature always yields an empty
        // string, never null.
        reason = denial is null ? string.Empty : PackagerText.Format(denial, culture);
        return denial is null;
    }

    /// <inheritdoc cref="IsAllowed(PackagerSession, string, out string)"/>
    public static bool IsAllowed(PackagerSession session, string feature)
        => IsAllowed(session, feature, out _);

    /// <summary>The reason, when the feature may not be used now, else empty.</summary>
    public static string Reason(PackagerSession session, string feature)
    {
        // The boolean is dropped on purpose: an empty reason is how callers tell that the feature
        // is allowed.
        IsAllowed(session, feature, out var reason);
        return reason;
    }

    /// <summary>
    /// Records a refusal of the right when the answer is one: the server
    /// overrules the declaration. Screens report the answers they show, so
    /// the gate degrades toward the server.
    /// </summary>
    public static void Observe<T>(PackagerSession session, string feature, ApiAnswer<T> answer)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(answer);
        // All four conditions must hold: a 403 whose code is not in RefusalCodes, or a missing
        // code, records nothing, so other failures never block a feature.
        if (answer.Status == ApiCallStatus.Refused
            && answer.HttpStatus == 403
            && answer.Code is { } code
            && RefusalCodes.Contains(code, StringComparer.Ordinal))
        {
            // The refusal is recorded against this feature, and IsAllowed then denies it even if
            // the declared capabilities grant it.
            session.MarkRefusedByServer(feature);
        }
    }

    private static bool Allows(ConfiguratorCapabilities capabilities, string feature, out string? denied)
    {
        // Each key maps to one capability flag and one resource key; adding a FeatureKeys constant
        // without an arm here makes it always denied with Capability_Unknown.
        var (allowed, reason) = feature switch
        {
            FeatureKeys.Read => (capabilities.CanRead, "Capability_Read"),
            FeatureKeys.Operate => (capabilities.CanOperate, "Capability_Operator"),
            FeatureKeys.Revoke => (capabilities.CanRevoke, "Capability_Revoke"),
            FeatureKeys.Profiles => (capabilities.CanManageProfiles, "Capability_Profiles"),
            FeatureKeys.Codes => (capabilities.CanIssueCodes, "Capability_Codes"),
            FeatureKeys.AdminProfile => (capabilities.CanAssignAdminProfile, "Capability_AdminProfile"),
            FeatureKeys.Global => (capabilities.CanAdministerGlobally, "Capability_Global"),
            FeatureKeys.ReadTenant => (capabilities.CanReadTenant, "Capability_ReadTenant"),
            FeatureKeys.TunnelName => (capabilities.CanRenameTunnel, "Capability_TunnelName"),
            FeatureKeys.Directory => (capabilities.CanSearchDirectory, "Capability_Directory"),
            FeatureKeys.DirectoryTree => (capabilities.CanBrowseDirectory, "Capability_DirectoryTree"),
            _ => (false, "Capability_Unknown"),
        };
        // The reason is set even when the feature is allowed; IsAllowed ignores it in that case.
        denied = reason;
        return allowed;
    }
}

/// <summary>
/// The features a screen asks the gate about: one vocabulary for both, so a
/// screen and its gate cannot drift apart by a typo.
/// </summary>
public static class FeatureKeys
{
    /// <summary>
    /// These strings are matched by exact case in the gate's switch, so renaming one changes
    /// nothing as long as the constant is used on both sides.
    /// </summary>
    public const string Read = "read";
    public const string Operate = "operate";
    public const string Revoke = "revoke";
    public const string Profiles = "profiles";
    public const string Codes = "codes";
    public const string AdminProfile = "admin-profile";
    public const string Global = "global";
    public const string ReadTenant = "read-tenant";
    public const string TunnelName = "tunnel-name";
    public const string Directory = "directory";
    public const string DirectoryTree = "directory-tree";

    /// <summary>Every feature.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Read, Operate, Revoke, Profiles, Codes, AdminProfile, Global,
        ReadTenant, TunnelName, Directory, DirectoryTree,
    ];
}
