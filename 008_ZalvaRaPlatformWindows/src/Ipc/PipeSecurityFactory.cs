using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
namespace ZalvaRa.Platform.Windows.Ipc;
/// <summary>
/// Builds the DACL of the UI control pipe: SYSTEM and interactive users only, no inheritance
/// from the pipe file-system device, and an explicit deny for network logons.
/// </summary>
public static class PipeSecurityFactory
{
    /// <summary>Creates the security of the UI control pipe.</summary>
    public static PipeSecurity Create()
    {
        var security = new PipeSecurity();
        // Protected with no preserved inheritance, so no entry from the pipe device's default ACL
        // reaches clients; only the three rules below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Interactive users get data and attribute access but no WriteDac, WriteOwner or
        // CreateNewInstance, so a user can neither rewrite this DACL nor open a competing server
        // instance.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, domainSid: null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        // A network logon can also carry the interactive SID; the deny entry keeps such a token
        // out regardless of the allow above.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, domainSid: null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }
}
