/*
 * Declares the DPAPI calls that encrypt and decrypt byte blobs through crypt32, with the DATA_BLOB
 * layout both read and write; the system allocates the output buffer.
 */
using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>DPAPI functions of crypt32.</summary>
internal static unsafe partial class Crypt32
{
    /// <summary>CRYPTPROTECT_LOCAL_MACHINE: bound to the machine; the data folder ACL keeps other accounts out.</summary>
    public const uint CryptprotectLocalMachine = 0x4;

    /// <summary>DATA_BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DataBlob
    {
        public uint Size;
        /// <summary>
        /// Size counts the bytes at Data; the field order must match the native struct.
        /// </summary>
        public byte* Data;
    }

    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptProtectData(
        DataBlob* input, string? description, DataBlob* entropy, nint reserved, nint prompt, uint flags,
        DataBlob* output);

    /// <summary>
    /// The description comes back as memory the system allocates, so it stays a raw pointer instead
    /// of being marshalled; null skips it.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptUnprotectData(
        DataBlob* input, char** description, DataBlob* entropy, nint reserved, nint prompt, uint flags,
        DataBlob* output);
}
