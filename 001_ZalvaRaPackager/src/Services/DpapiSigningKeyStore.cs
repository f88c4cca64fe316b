using System.Globalization;
using System.Security.Cryptography;
using ZalvaRa.Packaging.Signing;

namespace ZalvaRa.Packager.Services;

/// <summary>
/// The signing key at rest: DPAPI-protected in a private folder.
/// Replacing the key rotates the fingerprint built into every future deployment package,
/// so a replacement first keeps the previous key under a timestamped name.
/// </summary>
internal sealed class DpapiSigningKeyStore : ISigningKeyStore
{
    public const int BackupsKept = 5;
    private const int MaxFileBytes = 16384;

    private readonly string _path;

    public DpapiSigningKeyStore(string path) => _path = path;

    public bool Exists() => File.Exists(_path);

    /// <summary>
    /// Loads and validates the stored key. A missing, oversized or invalid key surfaces as a failure instead of
    /// creating a replacement.
    /// </summary>
    public ECDsa Load()
    {
        var file = new FileInfo(_path);
        if (!file.Exists || file.Length > MaxFileBytes)
        {
            throw new IOException("The signing key file is missing or too large.");
        }
        // Unprotect runs before the import, so a failure here leaves no plaintext buffer to zero.
        var plaintext = Dpapi.Unprotect(File.ReadAllBytes(file.FullName), "zalvara/packager-signing-key/v1");
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(plaintext, out _);
            // Both the size and the curve OID are checked, since a 256-bit key on another curve
            // would pass the size test alone.
            if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid?.Value !=
                ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                throw new CryptographicException("The stored signing key is not a P-256 key.");
            }
            return key;
        }
        catch
        {
            // The key is disposed only on failure; on success ownership passes to the caller.
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Protects and commits a key, keeping the previous one under a timestamped name first.</summary>
    public void Save(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        PrivateFiles.CreatePrivateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        // The backup is written before the new key, so a failed protect or write still leaves the
        // previous key on disk.
        KeepBackup();
        var plaintext = key.ExportPkcs8PrivateKey();
        try
        {
            PrivateFiles.WriteAtomic(_path, Dpapi.Protect(plaintext, "zalvara/packager-signing-key/v1"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// Copies the current key aside under a unique timestamped name and keeps only the newest few.
    private void KeepBackup()
    {
        if (!File.Exists(_path))
        {
            return;
        }
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        var baseName = _path + "." + stamp;
        var backup = baseName + ".bak";
        // Backups in the same millisecond get -01, -02 and so on, so an earlier backup is never
        // overwritten.
        for (var sequence = 1; File.Exists(backup); sequence++)
        {
            backup = baseName + "-" + sequence.ToString("00", CultureInfo.InvariantCulture) + ".bak";
        }
        PrivateFiles.WriteAtomic(backup, File.ReadAllBytes(_path));
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        foreach (var old in Directory.GetFiles(directory, Path.GetFileName(_path) + ".*.bak")
            .OrderDescending(StringComparer.Ordinal).Skip(BackupsKept))
        {
            File.Delete(old);
        }
    }
}
