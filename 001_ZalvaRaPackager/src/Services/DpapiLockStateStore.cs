/*
 * Keeps the failed-unlock count as a four-byte little-endian integer, protected under its own
 * purpose in one file. ReadFailures gives null for a missing, oversized, unreadable, wrong-length
 * or negative count; WriteFailures replaces the file whole; Clear deletes it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The count of failed unlocks, DPAPI-protected in the enrolment folder. A missing or damaged count
/// reads as none, which the lock takes as one try left.
/// </summary>
internal sealed class DpapiLockStateStore : ILockStateStore
{
    private const string Purpose = "zalvara/configurator-lock-state/v1";
    /// <summary>
    /// A larger file is not read at all; the protected four-byte count stays under this.
    /// </summary>
    private const int MaxBytes = 4096;

    private readonly string _folder;

    public DpapiLockStateStore(string folder) => _folder = folder;

    private string StatePath => Path.Combine(_folder, "lock-state.dpapi");

    public int? ReadFailures()
    {
        try
        {
            var file = new FileInfo(StatePath);
            if (!file.Exists || file.Length > MaxBytes)
            {
                return null;
            }

            var plaintext = Dpapi.Unprotect(File.ReadAllBytes(StatePath), Purpose);
            // A count of 3 is stored as 03 00 00 00 and reads back as 3; any other length or a
            // negative value gives null.
            return plaintext.Length == sizeof(int) && BinaryPrimitives.ReadInt32LittleEndian(plaintext) is >= 0 and var failures
                ? failures
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void WriteFailures(int failures)
    {
        var plaintext = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(plaintext, failures);
        // The folder is made private first, so the written file takes its folder's single-user
        // rule.
        PrivateFiles.CreatePrivateDirectory(_folder);
        PrivateFiles.WriteAtomic(StatePath, Dpapi.Protect(plaintext, Purpose));
    }

    public void Clear()
    {
        if (File.Exists(StatePath))
        {
            File.Delete(StatePath);
        }
    }
}
