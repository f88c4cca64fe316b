using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Native;
using ZalvaRa.Platform.Windows.Services;
namespace ZalvaRa.Platform.Windows.Ipc;
/// <summary>Confirms that the peer of the UI pipe is the tunnel service running as LocalSystem.</summary>
/// <remarks>
/// The service name is supplied by the caller, and the SCM can be injected: the arguments
/// passed by the launching process are not proof of the server's identity.
/// </remarks>
public sealed class ServicePipeServerVerifier : IIpcServerVerifier
{
    private static readonly string[] _localSystemAccounts = ["LocalSystem", ".\\LocalSystem", "NT AUTHORITY\\SYSTEM"];

    private readonly string _serviceName;
    private readonly IServiceControlManager _scm;

    /// <summary>Initializes the verifier for one installed tunnel service.</summary>
    public ServicePipeServerVerifier(string serviceName)
        : this(serviceName, new ScmServiceControlManager())
    {
    }

    /// <summary>Initializes the verifier with an injected service control manager.</summary>
    internal ServicePipeServerVerifier(string serviceName, IServiceControlManager scm)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(scm);
        _serviceName = serviceName;
        _scm = scm;
    }

    /// <inheritdoc />
    public bool IsTrustedServer(PipeStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        try
        {
            // Evidence is gathered first and judged by the static Evaluate, so the decision rules
            // can be tested from handcrafted evidence.
            return Evaluate(Collect(pipe));
        }
        catch (Exception exception) when (
            exception is Win32Exception or IOException or UnauthorizedAccessException
            or InvalidOperationException or OverflowException)
        {
            // Any failure to read the evidence counts as an untrusted server, never as a trusted
            // one.
            return false;
        }
    }

    /// <summary>Decides whether the collected evidence identifies the tunnel service.</summary>
    public static bool Evaluate(ServerEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Only a pipe owned by SYSTEM or Administrators can have been created by the service; an
        // ordinary user's pipe squatting on the name fails here.
        if (!IsTrustedOwner(evidence.PipeOwnerSid) || evidence.ServerProcessId <= 0)
        {
            return false;
        }
        var status = evidence.ServiceStatus;
        // The SCM must report the service as running in the very process that created the pipe; a
        // different pid means another process holds the name.
        if (status is null || status.State != TunnelState.Up || status.ProcessId != evidence.ServerProcessId)
        {
            return false;
        }
        var configuration = evidence.ServiceConfiguration;
        // All three spellings name the same account; the comparison ignores case because the SCM
        // may return any casing.
        if (configuration?.AccountName is null || !_localSystemAccounts.Contains(configuration.AccountName,
            StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        // The account name identifies the Local System account across languages, but a
        // service can be configured to run with a customized LocalSystem token whose
        // effective SID is not S-1-5-18. The process SID, when it can be read, is the
        // definitive check.
        return evidence.ServerUserSid is null
            || string.Equals(evidence.ServerUserSid, WindowsCallerClassifier.LocalSystemSid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indicates whether a pipe owner identifies the local administrators or Local System.</summary>
    public static bool IsTrustedOwner(string? ownerSid)
        => string.Equals(ownerSid, WindowsCallerClassifier.LocalSystemSid, StringComparison.OrdinalIgnoreCase)
           || string.Equals(ownerSid, WindowsCallerClassifier.AdministratorsSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the SID of the owner of a connected pipe.</summary>
    internal static string? ReadOwner(PipeStream pipe)
        => pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
            ? owner.Value
            : null;

    /// <summary>Reads the owner SID of a process.</summary>
    /// <remarks>
    /// Returns <see langword="null"/> when the process or its token cannot be opened.
    /// </remarks>
    private static string? TryReadProcessUser(int processId)
    {
        using var process = Kernel32.OpenProcess(Kernel32.ProcessQueryLimitedInformation, inheritHandle: false,
            checked((uint)processId));
        // ProcessQueryLimitedInformation is the least right that lets the token be opened, and it
        // succeeds for more target processes than full query access.
        if (process.IsInvalid)
        {
            return null;
        }
        if (!Advapi32.OpenProcessToken(process, Advapi32.TokenQuery, out var access))
        {
            access.Dispose();
            return null;
        }
        using (access)
        {
            using var identity = new WindowsIdentity(access.DangerousGetHandle());
            return identity.User?.Value;
        }
    }

    /// <summary>Collects the evidence from the connected pipe.</summary>
    private ServerEvidence Collect(PipeStream pipe)
    {
        var owner = ReadOwner(pipe);
        var processId = Kernel32.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcessId)
            ? checked((int)serverProcessId)
            : 0;
        // Checking the owner first avoids querying the SCM and opening a process for a pipe that
        // is already refused.
        if (!IsTrustedOwner(owner) || processId == 0)
        {
            // An untrusted pipe is refused without asking the SCM about the service.
            return new ServerEvidence(owner, processId, ServiceStatus: null, ServiceConfiguration: null, ServerUserSid: null);
        }
        var status = _scm.Query(_serviceName);
        var configuration = _scm.QueryConfiguration(_serviceName);
        var userSid = TryReadProcessUser(processId);
        return new ServerEvidence(owner, processId, status, configuration, userSid);
    }
}

/// <summary>The evidence collected from the server end of the UI control pipe.</summary>
/// <param name="PipeOwnerSid">The SID of the pipe owner.</param>
/// <param name="ServerProcessId">The process that created the pipe.</param>
/// <param name="ServiceStatus">The state the SCM reports; <see langword="null"/> when the owner is not trusted.</param>
/// <param name="ServiceConfiguration">The configuration the SCM reports; <see langword="null"/> when unavailable.</param>
/// <param name="ServerUserSid">The user of the creating process; <see langword="null"/> when unavailable.</param>
public sealed record ServerEvidence(
    string? PipeOwnerSid, int ServerProcessId, ServiceStatusInfo? ServiceStatus, ServiceConfigurationInfo? ServiceConfiguration,
    string? ServerUserSid);
