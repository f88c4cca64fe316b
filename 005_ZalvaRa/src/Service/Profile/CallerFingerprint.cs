using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Profile;

/// <summary>
/// Anonymizes the signed-in user id before it leaves the computer: the
/// request carries this fingerprint instead of the id. The vendor's requests
/// still need a stable per-user identifier — and the identifier must differ on
/// every computer, because a single shared hash would let one user whose user
/// id leaked be recognized on every machine of the vendor.
///
/// The fingerprint is an HMAC-SHA256, truncated, over the user id under a secret
/// generated on the computer and kept in the service's private folder as a plain
/// file. It is stable for the computer and different on every computer, so the
/// vendor can still tell one computer's users apart from the next.
///
/// HMAC, not a bare hash of the id: the input space is small (a person's user
/// id) and the secret never leaves the computer, so a keyless truncated hash
/// could be inverted offline by testing candidate user ids. With the secret,
/// only the holder of the secret can recognize a fingerprint. A 48-bit
/// fingerprint (12 hexadecimal characters) keeps the value short.
/// </summary>
public sealed class CallerFingerprint : IDisposable
{
    /// <summary>File name in the service folder.</summary>
    public const string FileName = "caller-salt.bin";

    /// <summary>Length of the generated secret.</summary>
    private const int SaltLength = 32;

    /// <summary>Lowercase hexadecimal characters kept from the digest.</summary>
    private const int FingerprintLength = 12;

    private readonly IProtectedFileSystem _fileSystem;
    private readonly string _folder;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[]? _salt;

    public CallerFingerprint(IProtectedFileSystem fileSystem, string folder)
    {
        _fileSystem = fileSystem;
        _folder = folder;
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>The fingerprint of one user id: the HMAC-SHA256 digest, truncated.</summary>
    public async Task<string> OfAsync(string userId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(userId);

        // The HMAC key is the 32-byte per-computer secret. The message is the UTF-8 bytes of the
        // user id.
        byte[] hmac = HMACSHA256.HashData(await SaltAsync(cancellationToken).ConfigureAwait(false),
            Encoding.UTF8.GetBytes(userId));
        // The 64 hex characters are cut to the first 12, which is 48 bits; for example "3f9a0c…"
        // becomes "3f9a0c12ab4e".
        return Convert.ToHexStringLower(hmac)[..FingerprintLength];
    }

    private async Task<byte[]> SaltAsync(CancellationToken cancellationToken)
    {
        // Serializes the first load, so concurrent callers never generate two different secrets
        // and never hand out two fingerprints for the same id.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_salt is not null)
            {
                return _salt;
            }

            bool absent = false;
            try
            {
                byte[]? stored = await _fileSystem.ReadAsync(FilePath, cancellationToken).ConfigureAwait(false);
                // A stored file of the wrong length is neither used nor overwritten: a fresh
                // in-memory secret is generated and the file is left as it is.
                if (stored is not null && stored.Length == SaltLength)
                {
                    _salt = stored;
                    return stored;
                }

                // Only a missing file, where ReadAsync returns null, allows the new secret to be
                // written. A wrong-length file or a read failure keeps the secret in memory only.
                absent = stored is null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The file exists but cannot be read (sharing violation or ACL):
                // fall back to a volatile, non-persisted salt for this session.
                // Persisting a new salt would rotate the fingerprint again on the
                // next attempt while the file is locked — using the volatile salt
                // is stable within the session.
            }

            var salt = RandomNumberGenerator.GetBytes(SaltLength);
            // Cached before the write attempt, so a failed write still leaves one secret for the
            // life of this instance.
            _salt = salt;

            // Only when the file is absent is the salt persisted, once. A later
            // failure to write — disk full, ACL — keeps the salt in memory, so
            // the fingerprint stays stable for the life of this instance.
            if (!absent)
            {
                return salt;
            }

            try
            {
                _fileSystem.EnsureDirectory(_folder);
                await _fileSystem.WriteAsync(FilePath, salt, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Same fallback: the salt is volatile for this session.
            }

            return salt;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}
