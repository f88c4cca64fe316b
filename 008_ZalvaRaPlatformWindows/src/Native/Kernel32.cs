using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Process, pipe and memory functions of kernel32.</summary>
internal static partial class Kernel32
{
    /// <summary>PROCESS_QUERY_LIMITED_INFORMATION.</summary>
    public const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>Returned by WTSGetActiveConsoleSessionId when no session is attached to the console.</summary>
    public const uint NoConsoleSession = 0xFFFFFFFF;

    /// <summary>The pseudo-handle of the calling thread; it needs no closing.</summary>
    [LibraryImport(NativeLibraries.Kernel32)]
    public static partial nint GetCurrentThread();

    [LibraryImport(NativeLibraries.Kernel32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport(NativeLibraries.Kernel32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    /// <summary>An invalid handle is returned when the process cannot be opened.</summary>
    [LibraryImport(NativeLibraries.Kernel32, SetLastError = true)]
    public static partial SafeProcessHandle OpenProcess(
        uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LibraryImport(NativeLibraries.Kernel32)]
    public static partial nint LocalFree(nint memory);

    [LibraryImport(NativeLibraries.Kernel32)]
    public static partial uint WTSGetActiveConsoleSessionId();
}
