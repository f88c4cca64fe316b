/*
 * Declares advapi32 bindings for impersonating a named-pipe client, opening thread and process
 * tokens, and creating, starting, stopping, querying and deleting services through the service
 * control manager. The constants are the Win32 access rights, service types, states and error
 * codes these calls take and return, and the structs follow the native layouts the calls fill.
 * Every import sets SetLastError, so the code of a failed call can be read with
 * Marshal.GetLastPInvokeError. Manager and service handles come back as ServiceHandle, which
 * closes them through CloseServiceHandle.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Token, impersonation and service control manager functions of advapi32.</summary>
internal static partial class Advapi32
{
    /// <summary>TOKEN_QUERY.</summary>
    public const uint TokenQuery = 0x0008;

    /// <summary>
    /// Access rights for OpenSCManager: connecting, and creating a service.
    /// </summary>
    public const uint ScManagerConnect = 0x0001;
    public const uint ScManagerCreateService = 0x0002;
    /// <summary>
    /// Access rights for a single service, requested through OpenService or CreateService. Delete
    /// is the standard DELETE right, which DeleteService needs.
    /// </summary>
    public const uint ServiceQueryConfig = 0x0001;
    public const uint ServiceQueryStatus = 0x0004;
    public const uint ServiceStart = 0x0010;
    public const uint ServiceStop = 0x0020;
    public const uint Delete = 0x00010000;
    /// <summary>
    /// CreateService arguments: a service in its own process, started on demand, whose start
    /// failure is logged without stopping system startup.
    /// </summary>
    public const uint ServiceWin32OwnProcess = 0x00000010;
    public const uint ServiceDemandStart = 0x00000003;
    public const uint ServiceErrorNormal = 0x00000001;
    /// <summary>
    /// The control code for ControlService that asks the service to stop.
    /// </summary>
    public const uint ServiceControlStop = 0x00000001;
    /// <summary>
    /// The info level for QueryServiceStatusEx that selects SERVICE_STATUS_PROCESS, matching
    /// ServiceStatusProcess.
    /// </summary>
    public const int ScStatusProcessInfo = 0;

    /// <summary>
    /// Values of ServiceStatus.CurrentState.
    /// </summary>
    public const uint ServiceStopped = 1;
    public const uint ServiceStartPending = 2;
    public const uint ServiceStopPending = 3;
    public const uint ServiceRunning = 4;

    /// <summary>
    /// QueryServiceConfig fails with 122 when the buffer is too small and reports the size it
    /// needs. 1066 means the service put its own code in ServiceSpecificExitCode. 1060 means no
    /// service has the given name.
    /// </summary>
    public const int ErrorInsufficientBuffer = 122;
    public const int ErrorServiceSpecificError = 1066;
    public const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// The calling thread takes the pipe client's identity and keeps it until RevertToSelf is
    /// called on that same thread.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ImpersonateNamedPipeClient(SafePipeHandle pipe);

    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RevertToSelf();

    /// <summary>
    /// openAsSelf makes the access check use the process's own identity rather than the
    /// impersonated one, which matters while the thread is impersonating.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenThreadToken(
        nint thread, uint access, [MarshalAs(UnmanagedType.Bool)] bool openAsSelf, out SafeAccessTokenHandle token);

    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    /// <summary>
    /// Null machine and database names select the local active services database. A failed call
    /// returns an invalid ServiceHandle, seen through IsInvalid.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "OpenSCManagerW", SetLastError = true,
        StringMarshalling = StringMarshalling.Utf16)]
    public static partial ServiceHandle OpenSCManager(string? machineName, string? databaseName, uint access);

    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "OpenServiceW", SetLastError = true,
        StringMarshalling = StringMarshalling.Utf16)]
    public static partial ServiceHandle OpenService(ServiceHandle manager, string serviceName, uint access);

    /// <summary><paramref name="dependencies"/> holds null-separated names and ends with a null.</summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "CreateServiceW", SetLastError = true,
        StringMarshalling = StringMarshalling.Utf16)]
    public static partial ServiceHandle CreateService(
        ServiceHandle manager, string serviceName, string displayName, uint access, uint serviceType,
        uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, nint tagId,
        string? dependencies, string? serviceStartName, string? password);

    /// <summary>
    /// argumentCount and arguments form the service's argument vector; passing 0 and 0 starts it
    /// with none.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "StartServiceW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool StartService(ServiceHandle service, uint argumentCount, nint arguments);

    /// <summary>
    /// status receives the service's latest state as reported after the control.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ControlService(ServiceHandle service, uint control, out ServiceStatus status);

    /// <summary>
    /// Only marks the service for deletion; it is removed once it has stopped and every handle to
    /// it is closed.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "DeleteService", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeleteService(ServiceHandle service);

    /// <summary>
    /// size must be the byte size of ServiceStatusProcess: seven uints plus two, 36 bytes.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool QueryServiceStatusEx(
        ServiceHandle service, int infoLevel, out ServiceStatusProcess status, uint size, out uint needed);

    /// <summary>
    /// A first call with a null buffer and size 0 fails with ErrorInsufficientBuffer and gives
    /// needed; a second call fills a buffer of that size. The strings that QueryServiceConfigData
    /// points to live inside that buffer.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, EntryPoint = "QueryServiceConfigW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static unsafe partial bool QueryServiceConfig(ServiceHandle service, byte* buffer, uint size, out uint needed);

    /// <summary>
    /// Takes a raw handle so that ServiceHandle.ReleaseHandle can pass its own handle field.
    /// </summary>
    [LibraryImport(NativeLibraries.Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseServiceHandle(nint handle);

    /// <summary>SERVICE_STATUS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        /// <summary>
        /// The order and sizes of these fields must match the native SERVICE_STATUS, because the
        /// struct is filled in place.
        /// </summary>
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>SERVICE_STATUS_PROCESS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatusProcess
    {
        /// <summary>
        /// Status comes first so its fields sit at the same offsets as in the native struct.
        /// </summary>
        public ServiceStatus Status;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>QUERY_SERVICE_CONFIGW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct QueryServiceConfigData
    {
        /// <summary>
        /// The pointer fields are native-sized, so the layout differs between 32-bit and 64-bit
        /// processes. Each points into the buffer given to QueryServiceConfig and is valid only
        /// while that buffer lives.
        /// </summary>
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public char* BinaryPathName;
        public char* LoadOrderGroup;
        public uint TagId;
        public char* Dependencies;
        public char* ServiceStartName;
        public char* DisplayName;
    }

    /// <summary>A handle of the service control manager or of one service.</summary>
    public sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The parameterless constructor lets the marshaller create the handle object before it
        /// stores the returned value.
        /// </summary>
        public ServiceHandle()
            : base(ownsHandle: true)
        {
        }

        /// <summary>
        /// Runs once, on dispose or finalization; the base class never calls it for 0 or -1.
        /// </summary>
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }
}
