using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>The key and service functions of the tunnel library shipped beside the service executable.</summary>
internal static unsafe partial class TunnelDll
{
    /// <summary>Fills two 32-byte buffers with a new Curve25519 key pair.</summary>
    [LibraryImport(NativeLibraries.Tunnel, EntryPoint = "WireGuardGenerateKeypair")]
    public static partial void GenerateKeypair(byte* publicKey, byte* privateKey);

    /// <summary>Computes the 32-byte public key of a 32-byte private key.</summary>
    [LibraryImport(NativeLibraries.Tunnel, EntryPoint = "WireGuardDerivePublicKey")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool DerivePublicKey(byte* privateKey, byte* publicKey);

    /// <summary>Runs the tunnel service of one configuration file until the service control manager stops it.</summary>
    [LibraryImport(NativeLibraries.Tunnel, EntryPoint = "WireGuardTunnelService", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool RunTunnelService(string configurationPath);
}
