using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Windows Installer database functions of msi.dll.</summary>
internal static unsafe partial class Msi
{
    public const uint ErrorSuccess = 0;
    public const uint ErrorNoMoreItems = 259;

    /// <summary>MSIDBOPEN_READONLY, passed in place of the persist path.</summary>
    public const nint MsiOpenReadOnly = 0;

    [LibraryImport(NativeLibraries.Msi, EntryPoint = "MsiOpenDatabaseW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint MsiOpenDatabase(string path, nint persist, out nint database);

    [LibraryImport(NativeLibraries.Msi, EntryPoint = "MsiDatabaseOpenViewW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint MsiDatabaseOpenView(nint database, string query, out nint view);

    [LibraryImport(NativeLibraries.Msi)]
    public static partial uint MsiViewExecute(nint view, nint record);

    [LibraryImport(NativeLibraries.Msi)]
    public static partial uint MsiViewFetch(nint view, out nint record);

    /// <summary>On entry <paramref name="length"/> is the buffer size in characters; on success the string length.</summary>
    [LibraryImport(NativeLibraries.Msi, EntryPoint = "MsiRecordGetStringW")]
    public static partial uint MsiRecordGetString(nint record, uint field, char* buffer, uint* length);

    [LibraryImport(NativeLibraries.Msi)]
    public static partial uint MsiCloseHandle(nint handle);
}
