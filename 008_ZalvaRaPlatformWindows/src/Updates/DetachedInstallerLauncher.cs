using System.ComponentModel;
using System.Runtime.InteropServices;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Launches the installer command in a process the service does not own and will never wait on.
/// </summary>
public sealed class DetachedInstallerLauncher : IInstallerLauncher
{
    private const uint DetachedProcess = 0x00000008;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateBreakaway = 0x01000000;
    private const uint ErrorAccessDenied = 5;

    /// <summary>Fire-and-forget by contract: the returned id exists for the log and never becomes a wait.</summary>
    public int Launch(InstallerCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var workingDirectory = Path.GetDirectoryName(command.ApplicationPath);
        // No console, its own group for Ctrl events, and out of the service's job, so the
        // installer can outlive the service stopping it.
        var flags = DetachedProcess | CreateNewProcessGroup | CreateBreakaway;
        if (TryCreate(command, workingDirectory, flags, out var pid, out var error))
        {
            return pid;
        }

        // A job that disallows breakaway fails with access denied rather than silently ignoring the flag, so the
        // launch is retried without it. Anything else has no second attempt that could succeed.
        if (error == (int)ErrorAccessDenied && TryCreate(command, workingDirectory, flags & ~CreateBreakaway, out pid, out error))
        {
            return pid;
        }

        // The error from the second attempt replaces the first when a retry happened.
        throw new Win32Exception(error);
    }

    private static unsafe bool TryCreate(
        InstallerCommand command, string? workingDirectory, uint flags, out int processId, out int error)
    {
        processId = 0;
        error = 0;
        // CreateProcessW may rewrite the command line in place, so it must be writable. It receives a mutable
        // copy of the string rather than the string whose unspecified immutability a const cast would discard.
        var commandLine = new char[command.CommandLine.Length + 1];
        command.CommandLine.AsSpan().CopyTo(commandLine);
        var startupInfo = new ProcessCreation.StartupInfo { Size = (uint)sizeof(ProcessCreation.StartupInfo) };
        ProcessCreation.ProcessInformation information;
        fixed (char* application = command.ApplicationPath, line = commandLine, directory = workingDirectory)
        {
            if (!ProcessCreation.CreateProcess(
                    application, line, 0, 0, false, flags, 0, directory, &startupInfo,
                    &information))
            {
                error = Marshal.GetLastPInvokeError();
                return false;
            }

            // Both handles are closed at once: nothing waits on the process, and keeping them
            // would leak one pair per update.
            ProcessCreation.CloseHandle(information.Thread);
            ProcessCreation.CloseHandle(information.Process);
            // The native id is unsigned; the cast keeps its bits for the log.
            processId = (int)information.ProcessId;
            return true;
        }
    }
}
