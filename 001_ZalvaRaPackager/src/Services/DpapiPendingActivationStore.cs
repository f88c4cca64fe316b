using System.IO;
using System.Security.Cryptography;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// A configurator code left for this user, DPAPI-protected beside the data folder's other files; it
/// is good for <see cref="PendingActivationCode.Lifetime"/> and read only once.
/// </summary>
internal sealed class DpapiPendingActivationStore : IPendingActivationStore
{
    /// <summary>A protected record of the 256 bytes the code accepts stays well under this.</summary>
    private const int MaxBytes = 4096;

    private readonly string _path;
    private readonly TimeProvider _time;

    public DpapiPendingActivationStore(string root, TimeProvider time)
    {
        _path = Path.Combine(root, PendingActivationCode.FileName);
        _time = time;
    }

    /// <summary>The code, or null when there is none or it is damaged or expired; the file goes either way.</summary>
    public string? Take()
    {
        try
        {
            var file = new FileInfo(_path);
            if (!file.Exists)
            {
                return null;
            }

            return file.Length <= MaxBytes
                ? PendingActivationCode.TryDecode(Dpapi.Unprotect(File.ReadAllBytes(_path), PendingActivationCode.Purpose), _time.GetUtcNow())
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
        finally
        {
            Discard();
        }
    }

    public void Discard()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A code that cannot be removed still expires on its own.
        }
    }
}
