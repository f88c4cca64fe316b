using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Platform.Windows.Native;
namespace ZalvaRa.Platform.Windows.Ipc;
/// <summary>Resolves the caller identity of a connected named-pipe client from the tunnel service process.</summary>
public sealed partial class PipeCallerIdentityResolver : ICallerIdentityResolver
{
    private readonly ILogger<PipeCallerIdentityResolver> _logger;

    /// <summary>Initializes the resolver.</summary>
    public PipeCallerIdentityResolver(ILogger<PipeCallerIdentityResolver> logger) => _logger = logger;

    /// <inheritdoc />
    public IpcPeer? Resolve(NamedPipeServerStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        try
        {
            // The process id is read before impersonating, so a pipe whose client has already gone
            // fails here with nothing to revert.
            if (!Kernel32.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
            {
                throw new Win32Exception();
            }
            using var token = OpenClientToken(pipe);
            // WindowsIdentity duplicates the token handle, so disposing both here leaves no handle
            // open once the peer is built.
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            var info = new CallerTokenInfo(
                identity.User?.Value ?? string.Empty,
                SidsOf(identity, ClaimTypes.GroupSid),
                SidsOf(identity, ClaimTypes.DenyOnlySid));
            if (info.UserSid.Length == 0)
            {
                // WindowsIdentity exposes no SID for an anonymous token. Such a token is not a
                // client identity we can classify; the pipe is closed rather than served
                // without authorization.
                LogAnonymousClient(_logger, processId);
                return null;
            }
            // Checked so that a process id above int.MaxValue lands in the OverflowException catch
            // and closes the pipe instead of wrapping to a negative id.
            return WindowsCallerClassifier.Classify(info, checked((int)processId));
        }
        catch (Exception exception) when (
            exception is Win32Exception or IOException or UnauthorizedAccessException or OverflowException
            or ArgumentException or System.Security.SecurityException)
        {
            LogResolveFailed(_logger, exception);
            return null;
        }
    }

    /// <summary>Opens the identity of the pipe client while impersonating it.</summary>
    /// <remarks>
    /// Impersonation is reverted before this method returns. Continuing on a thread that
    /// still carries a client token would run the accept loop and the connection tasks
    /// under the caller's identity.
    /// </remarks>
    private static SafeAccessTokenHandle OpenClientToken(NamedPipeServerStream pipe)
    {
        if (!Advapi32.ImpersonateNamedPipeClient(pipe.SafePipeHandle))
        {
            throw new Win32Exception();
        }
        bool opened;
        SafeAccessTokenHandle token;
        int openError;
        try
        {
            // openAsSelf opens the token with the service's own access, not the impersonated
            // client's, which may lack the right to query its own thread token.
            opened = Advapi32.OpenThreadToken(Kernel32.GetCurrentThread(), Advapi32.TokenQuery, openAsSelf: true,
                out token);
            // The error code is captured before RevertToSelf runs, because that call would
            // overwrite the last P/Invoke error.
            openError = opened ? 0 : Marshal.GetLastPInvokeError();
        }
        finally
        {
            if (!Advapi32.RevertToSelf())
            {
                // Continuing on a thread that stayed impersonated runs the accept loop and
                // every connection task under the caller's identity. Failing fast here is the
                // safe outcome.
                Environment.FailFast("RevertToSelf failed after impersonating a pipe client.");
            }
        }
        if (!opened)
        {
            // OpenThreadToken may still hand back a handle object on failure; it is disposed so
            // only a usable token leaves this method.
            token.Dispose();
            throw new Win32Exception(openError);
        }
        return token;
    }

    /// <summary>Extracts the text SIDs carried in a claim type.</summary>
    private static string[] SidsOf(WindowsIdentity identity, string claimType)
        => identity.Claims.Where(claim => claim.Type == claimType).Select(claim => claim.Value).ToArray();

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Pipe client {ProcessId} has an anonymous token: connection closed.")]
    private static partial void LogAnonymousClient(ILogger logger, uint processId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The identity of a pipe client could not be established.")]
    private static partial void LogResolveFailed(ILogger logger, Exception exception);
}
