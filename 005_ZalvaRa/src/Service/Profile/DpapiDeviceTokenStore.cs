using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.Device;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// The device token encrypted with the service's own identity, DPAPI
/// LocalMachine under the KEK secret store, in the
/// service's private folder.
///
/// The service is the only writer: DPAPI LocalMachine lets any administrator
/// decrypt what another administrator encrypted on the same computer, so a
/// token this application cannot read is treated as absent.
///
/// The stored text is the canonical token, optionally followed by '|' and the
/// hash of the registered key — still one sealed string and one
/// file. Records written without a hash are read as a token alone.
///
/// Uninstalling deletes the file with the rest of the service folder.
/// </summary>
public sealed class DpapiDeviceTokenStore : IDeviceTokenStore
{
    /// <summary>File name in the service folder.</summary>
    public const string FileName = "device-token.dpapi";

    /// <summary>DPAPI descriptor of the local participant (LocalMachine store).</summary>
    public const string Description = "zalvara-device-token";

    private const char Separator = '|';

    private readonly IProtectedFileSystem _fileSystem;
    private readonly ITunnelFileEncoder _encoder;
    private readonly string _folder;

    public DpapiDeviceTokenStore(IProtectedFileSystem fileSystem, ITunnelFileEncoder encoder, string folder)
    {
        _fileSystem = fileSystem;
        _encoder = encoder;
        _folder = folder;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    public bool Exists()
    {
        // An existing entry that is not a plain file (a directory left in its
        // place) counts as absent.
        ProtectedEntry? entry = _fileSystem.Inspect(FilePath);
        return entry is not null && !entry.IsDirectory && !entry.IsReparsePoint;
    }

    public async Task<DeviceToken?> LoadAsync(CancellationToken cancellationToken)
    {
        string? content = await ReadContentAsync(cancellationToken).ConfigureAwait(false);
        if (content is null)
        {
            return null;
        }

        // The token is always the first field. Anything after the first '|' is ignored here, so an
        // old record holding only the token still loads.
        string[] parts = content.Split(Separator);
        return DeviceToken.TryParse(parts[0], out DeviceToken? token) ? token : null;
    }

    public async Task<string?> LoadKeyHashAsync(CancellationToken cancellationToken)
    {
        string[]? parts = (await ReadContentAsync(cancellationToken).ConfigureAwait(false))?.Split(Separator);
        // The hash is returned only when there are exactly two fields. A record with only a token,
        // or with extra separators, yields no hash.
        return parts is { Length: 2 } ? parts[1] : null;
    }

    public async Task SaveAsync(DeviceToken token, string? keyHash, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        _fileSystem.EnsureDirectory(_folder);
        // Example: token "abc" with hash "h1" is stored as "abc|h1"; a null hash stores "abc"
        // alone. A hash containing '|' would read back as no hash.
        byte[] plain = Encoding.ASCII.GetBytes(keyHash is null ? token.Value : token.Value + Separator + keyHash);

        try
        {
            byte[] sealedToken = _encoder.Encode(Description, plain);
            await _fileSystem.WriteAsync(FilePath, sealedToken, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>The decrypted stored text, or <c>null</c> when there is nothing usable.</summary>
    private async Task<string?> ReadContentAsync(CancellationToken cancellationToken)
    {
        byte[]? sealedToken = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
        if (sealedToken is null)
        {
            return null;
        }

        byte[]? plain = null;
        try
        {
            plain = _encoder.Decode(Description, sealedToken);
            // The returned string is not wiped; only the decrypted byte buffer is cleared.
            return Encoding.ASCII.GetString(plain);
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
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public void Delete() => _fileSystem.Delete(FilePath);
}
