using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// The install key encrypted with the service's own identity, DPAPI
/// LocalMachine under the KEK secret store (A1/DEC-10), in the service's
/// private folder — an exact counterpart of
/// <see cref="DpapiDeviceTokenStore"/>.
///
/// The service is the only writer, for the same reason as the device token:
/// DPAPI LocalMachine lets any administrator decrypt what another administrator
/// encrypted on the same computer, and a key this application cannot read is
/// treated as absent.
///
/// Uninstalling deletes the file with the rest of the service folder, which is
/// how the key leaves the computer (B3).
/// </summary>
public sealed class DpapiProfileKeyStore : IProfileKeyStore
{
    /// <summary>File name in the service folder.</summary>
    public const string FileName = "install-key.dpapi";

    /// <summary>DPAPI descriptor of the local participant (A1/DEC-10 LocalMachine store).</summary>
    public const string Description = "zalvara-install-key";

    private readonly IProtectedFileSystem _fileSystem;
    private readonly ITunnelFileEncoder _encoder;
    private readonly string _folder;

    public DpapiProfileKeyStore(IProtectedFileSystem fileSystem, ITunnelFileEncoder encoder, string folder)
    {
        _fileSystem = fileSystem;
        _encoder = encoder;
        _folder = folder;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    public bool Exists()
    {
        // An existing entry that is not a plain file (a directory left in its
        // place) counts as absent, like DpapiDeviceTokenStore.Exists.
        ProtectedEntry? entry = _fileSystem.Inspect(FilePath);
        // A reparse point at the path also counts as absent, not only a directory.
        return entry is not null && !entry.IsDirectory && !entry.IsReparsePoint;
    }

    public async Task<InstallKey?> LoadAsync(CancellationToken cancellationToken)
    {
        // A null read means no key is stored; it returns null before any decryption is tried.
        byte[]? sealedKey = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
        if (sealedKey is null)
        {
            return null;
        }

        byte[]? plain = null;
        try
        {
            plain = _encoder.Decode(Description, sealedKey);
            // Text that decrypts but does not parse as an install key also returns null, so a
            // corrupt record looks the same as a missing one.
            return InstallKey.TryParse(Encoding.ASCII.GetString(plain), out InstallKey? key) ? key : null;
        }
        catch (CryptographicException)
        {
            // Encrypted under another identity (moved profile, restored backup):
            // unusable here.
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                // Wipes the decrypted bytes on every exit path, parsed or not. The returned key is
                // a separate object.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public async Task SaveAsync(InstallKey key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        _fileSystem.EnsureDirectory(_folder);
        // The canonical string is sealed as ASCII, which matches the ASCII decode in LoadAsync.
        byte[] plain = Encoding.ASCII.GetBytes(key.ToCanonicalString());
        try
        {
            byte[] sealedKey = _encoder.Encode(Description, plain);
            await _fileSystem.WriteAsync(FilePath, sealedKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Clears the plaintext even if encryption or the write throws. A failed write leaves
            // any earlier file as it was up to the file system.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Delete() => _fileSystem.Delete(FilePath);
}
