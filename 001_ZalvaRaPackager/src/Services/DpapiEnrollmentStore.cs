using System.IO;
using System.Security.Cryptography;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The locked enrolment at rest: the current blob and a pending one, each DPAPI-protected in the
/// enrolment folder. A pending blob becomes current by a move, so the two are never both lost.
/// </summary>
internal sealed class DpapiEnrollmentStore : IEnrollmentStore
{
    private const string Purpose = "zalvara/configurator-enrollment/v1";

    /// <summary>Far above any sealed configuration; stops a doctored file from being read whole.</summary>
    private const int MaxBytes = 262144;

    private readonly string _folder;

    public DpapiEnrollmentStore(string folder) => _folder = folder;

    private string CurrentPath => Path.Combine(_folder, "enrollment.dpapi");

    private string PendingPath => Path.Combine(_folder, "enrollment.pending.dpapi");

    public byte[]? LoadCurrent() => Read(CurrentPath);

    public byte[]? LoadPending() => Read(PendingPath);

    public void SavePending(ReadOnlySpan<byte> blob) => Write(PendingPath, blob);

    public void ReplaceCurrent(ReadOnlySpan<byte> blob) => Write(CurrentPath, blob);

    public void Promote()
    {
        if (File.Exists(PendingPath))
        {
            File.Move(PendingPath, CurrentPath, overwrite: true);
        }
    }

    public void DiscardPending() => Delete(PendingPath);

    public void Wipe()
    {
        Delete(PendingPath);
        Delete(CurrentPath);
    }

    /// <summary>A missing, oversized, damaged or foreign file reads as no enrolment.</summary>
    private static byte[]? Read(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists && file.Length <= MaxBytes ? Dpapi.Unprotect(File.ReadAllBytes(path), Purpose) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Already gone is the state wanted, even when the folder never existed.</summary>
    private static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private void Write(string path, ReadOnlySpan<byte> blob)
    {
        PrivateFiles.CreatePrivateDirectory(_folder);
        PrivateFiles.WriteAtomic(path, Dpapi.Protect(blob, Purpose));
    }
}
