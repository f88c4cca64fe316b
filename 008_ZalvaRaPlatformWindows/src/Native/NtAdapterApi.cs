using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>The adapter functions of the driver library shipped beside the service executable.</summary>
internal static unsafe partial class NtAdapterApi
{
    /// <summary>Returns 0 when no adapter of that name exists.</summary>
    [LibraryImport(NativeLibraries.Adapter, EntryPoint = "WireGuardOpenAdapter", SetLastError = true,
        StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint OpenAdapter(string name);

    /// <summary>
    /// Fills <paramref name="buffer"/> with the interface record followed by its peers; on
    /// ERROR_MORE_DATA, <paramref name="bytes"/> holds the size needed.
    /// </summary>
    [LibraryImport(NativeLibraries.Adapter, EntryPoint = "WireGuardGetConfiguration", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetConfiguration(nint adapter, byte* buffer, ref uint bytes);

    [LibraryImport(NativeLibraries.Adapter, EntryPoint = "WireGuardCloseAdapter")]
    public static partial void CloseAdapter(nint adapter);
}
