/*
 * Reads UpgradeCode, ProductVersion and ProductName from a Windows Installer database opened
 * read-only, with one query on its Property table per property. Every failure to open or read is
 * thrown as InvalidDataException, which UpdatePackageVerifier turns into a NotAPackage rejection.
 * A property absent from the table yields null.
 */
using System.Runtime.InteropServices;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Updates;

public sealed class WindowsMsiInspector : IMsiInspector
{
    public MsiPackageInfo Read(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var error = Msi.MsiOpenDatabase(path, Msi.MsiOpenReadOnly, out var database);
        if (error != Msi.ErrorSuccess)
            throw new InvalidDataException($"The file is not a Windows Installer package (error {error}).");
        try
        {
            return new MsiPackageInfo(
                Guid.TryParse(ReadProperty(database, "UpgradeCode"), out var upgradeCode) ? upgradeCode : null,
                ReadProperty(database, "ProductVersion"),
                ReadProperty(database, "ProductName"));
        }
        finally
        {
            // The database handle is closed even when a property read throws.
            Msi.MsiCloseHandle(database);
        }
    }

    private static unsafe string? ReadProperty(nint database, string name)
    {
        if (Msi.MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name + "'", out var view) != Msi.ErrorSuccess)
            throw new InvalidDataException("The Property table cannot be read.");
        try
        {
            if (Msi.MsiViewExecute(view, 0) != Msi.ErrorSuccess)
                throw new InvalidDataException("The Property table cannot be read.");
            var fetched = Msi.MsiViewFetch(view, out var record);
            // A query that matches no row means the property is absent, and that is returned as
            // null rather than an error.
            if (fetched == Msi.ErrorNoMoreItems)
                return null;
            if (fetched != Msi.ErrorSuccess)
                throw new InvalidDataException("The Property table cannot be read.");
            try
            {
                // The value must fit in 256 characters, or MsiRecordGetString fails and the
                // property is reported as too long. On success, length holds the number of
                // characters written, which bounds the string built below.
                var buffer = new char[256];
                var length = (uint)buffer.Length;
                fixed (char* bufferPointer = buffer)
                {
                    if (Msi.MsiRecordGetString(record, 1, bufferPointer, &length) != Msi.ErrorSuccess)
                        throw new InvalidDataException("A property is too long.");
                    return new string(bufferPointer, 0, (int)length);
                }
            }
            finally
            {
                // Record and view are closed in reverse order of opening.
                Msi.MsiCloseHandle(record);
            }
        }
        finally
        {
            Msi.MsiCloseHandle(view);
        }
    }
}
