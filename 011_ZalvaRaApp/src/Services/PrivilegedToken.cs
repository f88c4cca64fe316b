using System.Security.Principal;

namespace ZalvaRa.App.Services;

/// <summary>
/// The app runs under the signed-in user's own, filtered token: the service tells administrators
/// apart by their token, so an elevated or SYSTEM copy would act with rights the user did not ask for.
/// </summary>
internal static class PrivilegedToken
{
    /// <summary>Whether this process runs as SYSTEM or with the Administrators group enabled (elevated).</summary>
    public static bool IsCurrentRefusedForApplication()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem
            || new WindowsPrincipal(identity).IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    }
}
