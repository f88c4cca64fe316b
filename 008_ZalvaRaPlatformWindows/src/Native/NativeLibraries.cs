namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Names of the Windows DLLs loaded by P/Invoke.</summary>
internal static class NativeLibraries
{
    /// <summary>Tunnel key and service API.</summary>
    public const string Tunnel = "tunnel.dll";

    /// <summary>Network adapter API.</summary>
    public const string Adapter = "wireguard.dll";

    /// <summary>Security, service, and named-pipe Win32 API.</summary>
    public const string Advapi32 = "advapi32.dll";

    /// <summary>Certificate path-validation Win32 API.</summary>
    public const string Crypt32 = "crypt32.dll";

    /// <summary>Process, file, and event Win32 API.</summary>
    public const string Kernel32 = "kernel32.dll";

    /// <summary>Authenticode trust verification API.</summary>
    public const string WinTrust = "wintrust.dll";

    /// <summary>Windows Installer database API.</summary>
    public const string Msi = "msi.dll";

    /// <summary>Remote Desktop Services session API.</summary>
    public const string WtsApi32 = "wtsapi32.dll";

    /// <summary>User environment block API.</summary>
    public const string UserEnv = "userenv.dll";
}
