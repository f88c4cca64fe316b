using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalvaRa.Platform.Windows.Ipc;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// The global event the installer sets to make every running UI application quit before an
/// upgrade. The service owns it, so a user cannot create the name first; interactive users
/// may only wait on it.
/// </summary>
public sealed class ApplicationCloseSignal : IDisposable
{
    private readonly EventWaitHandle _event;

    private ApplicationCloseSignal(EventWaitHandle handle) => _event = handle;

    /// <summary>The name of the event, which the applications open to wait on it.</summary>
    public static string NameOf(string pipeName) => GlobalMutexLock.NameOf(pipeName, "Close");

    /// <summary>Creates the event, or takes over the one a previous run of the service left.</summary>
    /// <exception cref="UnauthorizedAccessException">The event exists with an owner other than SYSTEM or the administrators.</exception>
    /// <exception cref="Win32Exception">The event cannot be created.</exception>
    public static ApplicationCloseSignal Create(string pipeName)
    {
        var security = new EventWaitHandleSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), EventWaitHandleRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), EventWaitHandleRights.Synchronize,
            AccessControlType.Allow));

        EventWaitHandle handle;
        bool createdNew;
        try
        {
            handle = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, NameOf(pipeName), out createdNew, security);
        }
        catch (Exception exception) when (exception is IOException or WaitHandleCannotBeOpenedException)
        {
            throw new Win32Exception(exception.HResult & 0xFFFF, exception.Message);
        }

        if (!createdNew)
        {
            var owner = handle.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!ServicePipeServerVerifier.IsTrustedOwner(owner?.Value))
            {
                handle.Dispose();
                throw new UnauthorizedAccessException("The close event exists with another owner.");
            }

            // An event set for an earlier upgrade would close every application started now.
            handle.Reset();
        }

        return new ApplicationCloseSignal(handle);
    }

    public void Dispose() => _event.Dispose();
}
