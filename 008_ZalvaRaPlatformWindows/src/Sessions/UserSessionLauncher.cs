using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>
/// Starts the UI application on the desktop of a session, as the user signed in to it; the
/// service must run as LocalSystem to obtain that user's token.
/// </summary>
public sealed class UserSessionLauncher : IUserSessionLauncher
{
    private const string Desktop = "winsta0\\default";

    /// <summary>
    /// The user hash a session is recorded with: the first 16 bytes of the SHA-256 of the
    /// user's SID, in lowercase hex.
    /// </summary>
    public static string UserHashOf(string userSid)
    {
        ArgumentException.ThrowIfNullOrEmpty(userSid);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(userSid.ToUpperInvariant())), 0, 16);
    }

    public string? TryLaunch(int sessionId, string userHash, string executable, string arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentNullException.ThrowIfNull(arguments);
        if (!ProcessCreation.WTSQueryUserToken(checked((uint)sessionId), out var token))
        {
            return Failure("no user token for the session", Marshal.GetLastPInvokeError());
        }

        try
        {
            // The session may have changed hands since it was recorded: the application is only
            // started for the same user.
            using (var identity = new WindowsIdentity(token))
            {
                if (identity.User is null || !string.Equals(UserHashOf(identity.User.Value), userHash, StringComparison.Ordinal))
                {
                    return "another user is signed in to the session";
                }
            }

            if (!ProcessCreation.CreateEnvironmentBlock(out var environment, token, inherit: false))
            {
                return Failure("no environment for the user", Marshal.GetLastPInvokeError());
            }

            try
            {
                return Start(token, environment, executable, arguments);
            }
            finally
            {
                ProcessCreation.DestroyEnvironmentBlock(environment);
            }
        }
        finally
        {
            ProcessCreation.CloseHandle(token);
        }
    }

    private static unsafe string? Start(nint token, nint environment, string executable, string arguments)
    {
        // The command line must be writable, so the call gets its own copy with a terminator.
        var commandLine = $"\"{executable}\" {arguments}\0".ToCharArray();
        var directory = Path.GetDirectoryName(executable);
        fixed (char* application = executable, line = commandLine, folder = directory, desktop = Desktop)
        {
            var startupInfo = new ProcessCreation.StartupInfo
            {
                Size = (uint)sizeof(ProcessCreation.StartupInfo),
                Desktop = desktop,
            };
            ProcessCreation.ProcessInformation information;
            if (!ProcessCreation.CreateProcessAsUser(
                    token, application, line, 0, 0, false, ProcessCreation.CreateUnicodeEnvironment, environment,
                    folder, &startupInfo, &information))
            {
                return Failure("the application could not be started", Marshal.GetLastPInvokeError());
            }

            // Nothing waits on the application.
            ProcessCreation.CloseHandle(information.Thread);
            ProcessCreation.CloseHandle(information.Process);
            return null;
        }
    }

    private static string Failure(string reason, int error)
        => string.Create(CultureInfo.InvariantCulture, $"{reason} (error {error})");
}
