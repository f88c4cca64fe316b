using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Sessions;

/// <summary>The session attached to the physical console, when a user is signed in to it.</summary>
public sealed class ConsoleSessionProbe : IInteractiveSessionProbe
{
    /// <summary>WTSUserName.</summary>
    private const int UserNameInfo = 5;

    public unsafe int? ActiveUserSession()
    {
        try
        {
            // The console has no session while one is being switched.
            var session = Kernel32.WTSGetActiveConsoleSessionId();
            if (session == Kernel32.NoConsoleSession
                || !ProcessCreation.WTSQuerySessionInformation(0, session, UserNameInfo, out var buffer, out _))
            {
                return null;
            }

            try
            {
                // A session without a user name is the sign-in screen.
                return buffer != null && *buffer != '\0' ? (int)session : null;
            }
            finally
            {
                ProcessCreation.WTSFreeMemory(buffer);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
