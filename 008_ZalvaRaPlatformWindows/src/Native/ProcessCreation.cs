/*
 * Declares the Win32 calls that start a process, either as the caller or under a signed-in user's
 * token, together with the session, environment and handle helpers that such a start needs. A
 * user-session start takes the token from WTSQueryUserToken, may build that user's environment
 * with CreateEnvironmentBlock, and passes both to CreateProcessAsUser. The block is UTF-16, so
 * CreateUnicodeEnvironment must go in the creation flags with it. Afterwards the returned handles
 * and the token are closed with CloseHandle and the block with DestroyEnvironmentBlock.
 * RegisterApplicationRestart stands apart and returns an HRESULT rather than setting the last
 * error.
 */
using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Process creation, in the caller's or in a user's session, and restart registration.</summary>
internal static unsafe partial class ProcessCreation
{
    /// <summary>CREATE_UNICODE_ENVIRONMENT.</summary>
    public const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>STARTUPINFOW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StartupInfo
    {
        /// <summary>
        /// Must hold the struct's byte size before the call. Pointer members make that size differ
        /// between 32-bit and 64-bit processes, so it should come from sizeof.
        /// </summary>
        public uint Size;
        public char* Reserved;
        public char* Desktop;
        public char* Title;
        public uint X;
        public uint Y;
        public uint XSize;
        public uint YSize;
        public uint XCountChars;
        public uint YCountChars;
        public uint FillAttribute;
        /// <summary>
        /// Selects which later members the native side reads, such as ShowWindow or the three
        /// standard handles.
        /// </summary>
        public uint Flags;
        public ushort ShowWindow;
        /// <summary>
        /// Reserved2Size and Reserved2 must stay zero and null.
        /// </summary>
        public ushort Reserved2Size;
        public byte* Reserved2;
        public nint StdInput;
        public nint StdOutput;
        public nint StdError;
    }

    /// <summary>PROCESS_INFORMATION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        /// <summary>
        /// Both handles come back open and must be closed with CloseHandle, or the process and
        /// thread objects stay referenced.
        /// </summary>
        public nint Process;
        public nint Thread;
        public uint ProcessId;
        public uint ThreadId;
    }

    /// <summary>
    /// The command line is a char pointer because CreateProcessW may write into that buffer, so it
    /// must point at writable memory, not at a string literal.
    /// </summary>
    [LibraryImport(NativeLibraries.Kernel32, EntryPoint = "CreateProcessW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CreateProcess(
        char* applicationName, char* commandLine, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint creationFlags, nint environment,
        char* currentDirectory, StartupInfo* startupInfo, ProcessInformation* processInformation);

    /// <summary>Starts a process under a primary token, in that token's session.</summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "CreateProcessAsUserW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CreateProcessAsUser(
        nint token, char* applicationName, char* commandLine, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint creationFlags, nint environment,
        char* currentDirectory, StartupInfo* startupInfo, ProcessInformation* processInformation);

    /// <summary>The primary token of the user signed in to a session; the caller must be LocalSystem.</summary>
    [LibraryImport(NativeLibraries.WtsApi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSQueryUserToken(uint sessionId, out nint token);

    /// <summary>Reads one piece of information about a session; the buffer is freed with <see cref="WTSFreeMemory"/>.</summary>
    [LibraryImport(NativeLibraries.WtsApi32, EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSQuerySessionInformation(
        nint server, uint sessionId, int infoClass, out char* buffer, out uint bytes);

    /// <summary>
    /// Releases the buffer that WTSQuerySessionInformation returns.
    /// </summary>
    [LibraryImport(NativeLibraries.WtsApi32)]
    public static partial void WTSFreeMemory(void* memory);

    /// <summary>
    /// With inherit false, the block is built from the token's user alone, not from the calling
    /// process's variables; release it with DestroyEnvironmentBlock.
    /// </summary>
    [LibraryImport(NativeLibraries.UserEnv, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CreateEnvironmentBlock(out nint environment, nint token,
        [MarshalAs(UnmanagedType.Bool)] bool inherit);

    [LibraryImport(NativeLibraries.UserEnv)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyEnvironmentBlock(nint environment);

    /// <summary>
    /// Closes raw handles such as a user token and both ProcessInformation handles.
    /// </summary>
    [LibraryImport(NativeLibraries.Kernel32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(nint handle);

    /// <summary>Returns S_OK (0) on success.</summary>
    [LibraryImport(NativeLibraries.Kernel32, StringMarshalling = StringMarshalling.Utf16)]
    public static partial int RegisterApplicationRestart(string commandLine, uint flags);
}
