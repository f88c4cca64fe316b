/*
 * Maps the tunnel's service operations onto the Windows service control manager. Each call opens
 * the manager and the service with only the access it needs, acts, and disposes both handles
 * before returning. The two queries return null for a missing service, while start, stop and
 * delete throw instead. Other native failures become a Win32Exception that carries the last error.
 * Native states are translated to TunnelState, and a service's own exit code is surfaced when it
 * reported one.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Services;

/// <summary>The service control manager of this machine; every failure surfaces as <see cref="Win32Exception"/>.</summary>
public sealed class ScmServiceControlManager : IServiceControlManager
{
    public ServiceStatusInfo? Query(string serviceName)
    {
        using var service = TryOpen(serviceName, Advapi32.ServiceQueryStatus);
        if (service is null)
        {
            return null;
        }

        if (!Advapi32.QueryServiceStatusEx(service, Advapi32.ScStatusProcessInfo, out var status,
                (uint)Marshal.SizeOf<Advapi32.ServiceStatusProcess>(), out _))
        {
            throw new Win32Exception();
        }

        // Paused and continue-pending states, like any unlisted value, map to Failed.
        var state = status.Status.CurrentState switch
        {
            Advapi32.ServiceStopped => TunnelState.Off,
            Advapi32.ServiceStartPending => TunnelState.Starting,
            Advapi32.ServiceStopPending => TunnelState.Stopping,
            Advapi32.ServiceRunning => TunnelState.Running,
            _ => TunnelState.Failed,
        };
        // A service reporting its own code does so through the service-specific member.
        var exitCode = status.Status.Win32ExitCode == Advapi32.ErrorServiceSpecificError
            ? status.Status.ServiceSpecificExitCode
            : status.Status.Win32ExitCode;
        // ProcessId is 0 when no process runs. The unchecked cast lets a code such as 0x80070005
        // become a negative int rather than overflow in a checked build.
        return new ServiceStatusInfo(state, (int)status.ProcessId, unchecked((int)exitCode));
    }

    public unsafe ServiceConfigurationInfo? QueryConfiguration(string serviceName)
    {
        using var service = TryOpen(serviceName, Advapi32.ServiceQueryConfig);
        if (service is null)
        {
            return null;
        }

        // The first call reports the size the strings need after the fixed record.
        Advapi32.QueryServiceConfig(service, null, 0, out var needed);
        // The sizing call is expected to fail with ERROR_INSUFFICIENT_BUFFER; any other error
        // throws.
        var error = Marshal.GetLastPInvokeError();
        if (error != Advapi32.ErrorInsufficientBuffer)
        {
            throw new Win32Exception(error);
        }

        var buffer = new byte[needed];
        fixed (byte* pointer = buffer)
        {
            if (!Advapi32.QueryServiceConfig(service, pointer, needed, out _))
            {
                throw new Win32Exception();
            }

            // The string pointers in the fixed record point further into this same buffer, so they
            // are copied while it is still pinned.
            var configuration = (Advapi32.QueryServiceConfigData*)pointer;
            // A missing start name stays null, while a missing binary path becomes an empty
            // string.
            return new ServiceConfigurationInfo(
                configuration->ServiceStartName == null ? null : new string(configuration->ServiceStartName),
                configuration->BinaryPathName == null ? string.Empty : new string(configuration->BinaryPathName));
        }
    }

    public void Create(TunnelServiceSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        using var manager = OpenManager(Advapi32.ScManagerConnect | Advapi32.ScManagerCreateService);
        // The dependency list is a run of null-terminated names closed by one more null; the
        // marshaller adds the last one. A null account name means LocalSystem.
        var dependencies = string.Concat(spec.Dependencies.Select(name => name + '\0'));
        // Dependencies "Nsi" and "Tcpip" become "Nsi\0Tcpip\0", and the marshaller's null closes
        // the list; no dependencies give an empty string. The handle is only checked for failure
        // and then closed.
        using var service = Advapi32.CreateService(
            manager, spec.ServiceName, spec.DisplayName, Advapi32.ServiceQueryStatus,
            Advapi32.ServiceWin32OwnProcess, Advapi32.ServiceDemandStart, Advapi32.ServiceErrorNormal,
            spec.BinaryPath, null, 0, dependencies, null, null);
        if (service.IsInvalid)
        {
            // For example, a name that is already taken fails here with ERROR_SERVICE_EXISTS.
            throw new Win32Exception();
        }
    }

    public void StartService(string serviceName)
    {
        // Unlike the queries, a missing service throws here.
        using var service = Open(serviceName, Advapi32.ServiceStart);
        // Starts with no arguments; a service that is already running fails and throws.
        if (!Advapi32.StartService(service, 0, 0))
        {
            throw new Win32Exception();
        }
    }

    public void StopService(string serviceName)
    {
        using var service = Open(serviceName, Advapi32.ServiceStop);
        // Returns once the control is sent, so Query may still report Stopping.
        if (!Advapi32.ControlService(service, Advapi32.ServiceControlStop, out _))
        {
            throw new Win32Exception();
        }
    }

    public void DeleteService(string serviceName)
    {
        using var service = Open(serviceName, Advapi32.Delete);
        // Only marks the service for deletion; it disappears once it has stopped and every handle
        // to it is closed.
        if (!Advapi32.DeleteService(service))
        {
            throw new Win32Exception();
        }
    }

    private static Advapi32.ServiceHandle OpenManager(uint access)
    {
        var manager = Advapi32.OpenSCManager(null, null, access);
        if (manager.IsInvalid)
        {
            // The error is read before Dispose so that closing the handle cannot overwrite it.
            var error = Marshal.GetLastPInvokeError();
            manager.Dispose();
            throw new Win32Exception(error);
        }

        return manager;
    }

    private static Advapi32.ServiceHandle Open(string serviceName, uint access)
        => TryOpen(serviceName, access)
           ?? throw new Win32Exception(Advapi32.ErrorServiceDoesNotExist);

    /// <summary>Opens a service, or returns <see langword="null"/> when no service has that name.</summary>
    private static Advapi32.ServiceHandle? TryOpen(string serviceName, uint access)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        // A connect-only manager is opened for each call and disposed on return. The caller owns
        // the returned service handle.
        using var manager = OpenManager(Advapi32.ScManagerConnect);
        var service = Advapi32.OpenService(manager, serviceName, access);
        if (!service.IsInvalid)
        {
            return service;
        }

        var error = Marshal.GetLastPInvokeError();
        service.Dispose();
        // Only a missing service becomes null; errors such as access denied still throw.
        return error == Advapi32.ErrorServiceDoesNotExist ? null : throw new Win32Exception(error);
    }
}
