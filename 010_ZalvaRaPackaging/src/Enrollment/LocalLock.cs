using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Optional protection of the portable configuration by a local secret.
/// </summary>
/// <remarks>
/// The configuration carries the remote credentials, so leaving it in plain
/// text is a risk the configurator states as weak rather than resolves
/// silently. The wrapping is one authenticated AES-GCM envelope over the
/// document, with a key derived by PBKDF2-SHA256 from the secret
/// (<see cref="SecretOf"/>). The mode is readable without the secret, because
/// the installer and the configurator must know whether a file needs an entry.
///
/// <para>
/// The protecting modes carry <c>MAGIC | mode | iterations | salt | nonce | tag | ciphertext</c>,
/// the MAGIC, mode, iterations and salt being authenticated. Mode
/// <see cref="LocalLockMode.None"/> carries exactly <c>MAGIC | mode | content</c>:
/// no key and no authentication tag.
/// </para>
///
/// <para>
/// A failure reads as a refusal of the whole file. <see cref="ReadMode"/>
/// exposes the mode to a caller that must ask the human for a secret before
/// opening.
/// </para>
/// </remarks>
public static class LocalLock
{
    /// <summary>PBKDF2-SHA256 iterations sealed on new wrappings (OWASP floor for PBKDF2-HMAC-SHA256).</summary>
    public const int Iterations = 600000;

    /// <summary>Minimum number of characters a password is accepted to have.</summary>
    public const int MinPasswordLength = 12;

    /// <summary>Smallest accepted PIN length, in digits.</summary>
    public const int MinPinLength = 6;

    /// <summary>Largest accepted PIN length, in digits.</summary>
    public const int MaxPinLength = 12;

    /// <summary>Failed attempts allowed.</summary>
    public const int MaxFailures = 5;

    /// <summary>Bounds accepted for the iteration count read back from a blob.</summary>
    private const int MinIterations = 100000;

    private const int MaxIterations = 10000000;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    private static readonly byte[] _magic = "VCL1"u8.ToArray();

    /// <summary>Whether the mode asks for a password.</summary>
    public static bool NeedsPassword(LocalLockMode mode)
        => mode is LocalLockMode.Password or LocalLockMode.PasswordAndPin;

    /// <summary>Whether the mode asks for a PIN.</summary>
    public static bool NeedsPin(LocalLockMode mode)
        => mode is LocalLockMode.Pin or LocalLockMode.PasswordAndPin;

    /// <summary>Whether the mode protects confidentiality weakly: no modality means no confidentiality.</summary>
    public static bool IsWeak(LocalLockMode mode) => mode is LocalLockMode.None or LocalLockMode.Pin;

    /// <summary>Whether a password is long enough to be kept.</summary>
    public static bool IsPasswordAcceptable(string? password)
    {
        // The 1024-character ceiling bounds the input fed to PBKDF2.
        return password is { Length: >= MinPasswordLength and <= 1024 };
    }

    /// <summary>Whether a PIN is a digit count the wrapping accepts.</summary>
    public static bool IsPinAcceptable(string? pin)
    {
        return pin is { Length: >= MinPinLength and <= MaxPinLength } && pin.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Mode declared by a protected blob; <see langword="null"/> when the bytes are not the wrapping.
    /// </summary>
    /// <remarks>
    /// Reads only the MAGIC and the mode byte; nothing else is validated here.
    /// </remarks>
    public static LocalLockMode? ReadMode(ReadOnlySpan<byte> blob)
    {
        // Fewer than five bytes or a different MAGIC means not a wrapping at all, distinct from an
        // unknown mode byte, which also yields null.
        if (blob.Length < _magic.Length + 1 || !blob[.._magic.Length].SequenceEqual(_magic))
        {
            return null;
        }

        return blob[_magic.Length] switch
        {
            0 => LocalLockMode.None,
            1 => LocalLockMode.Password,
            2 => LocalLockMode.PasswordAndPin,
            3 => LocalLockMode.Pin,
            _ => null
        };
    }

    /// <summary>Sealed blob: cleartext MAGIC and mode, then for the protecting modes the iteration count, the salt, the nonce, the tag and the ciphertext.</summary>
    /// <exception cref="ArgumentException">The mode asks for a secret the arguments do not give acceptably.</exception>
    public static byte[] Seal(ReadOnlySpan<byte> content, LocalLockMode mode, string? password, string? pin)
        => Seal(content, mode, password, pin, Iterations);

    /// <summary>
    /// Clear document of the blob, or <see langword="null"/> when it does not open.
    /// </summary>
    /// <remarks>
    /// Reports a bad secret and an altered blob the same way. Mode
    /// <see cref="LocalLockMode.None"/> opens without any secret; the protecting modes need theirs.
    /// </remarks>
    public static byte[]? Open(ReadOnlySpan<byte> blob, string? password, string? pin)
    {
        LocalLockMode? mode = ReadMode(blob);
        if (mode is null)
        {
            return null;
        }

        int offset = _magic.Length + 1;
        if (mode == LocalLockMode.None)
        {
            // Mode None returns the rest unverified: any bytes after MAGIC and mode are accepted
            // as the document.
            return blob[offset..].ToArray();
        }

        // 4 + 16 + 12 + 16 = 48 bytes must follow the 5-byte header; an empty ciphertext is still
        // allowed.
        if (blob.Length < offset + 4 + SaltLength + NonceLength + TagLength)
        {
            return null;
        }

        int iterations = BinaryPrimitives.ReadInt32LittleEndian(blob[offset..]);
        // The iteration count is read from the blob, so it is bounded: too few would weaken the
        // key, too many would stall opening.
        if (iterations is < MinIterations or > MaxIterations)
        {
            return null;
        }

        int saltOffset = offset + 4;
        int nonceOffset = saltOffset + SaltLength;
        int tagOffset = nonceOffset + NonceLength;
        int cipherOffset = tagOffset + TagLength;

        // A missing secret for the declared mode yields null, the same result as a wrong one.
        byte[]? secret = SecretOf(mode.Value, password, pin);
        if (secret is null)
        {
            return null;
        }

        byte[] key = Rfc2898DeriveBytes.Pbkdf2(secret, blob.Slice(saltOffset, SaltLength), iterations,
            HashAlgorithmName.SHA256, KeyLength);
        // The secret bytes are zeroed as soon as the key exists; the key itself is zeroed in
        // finally on every path.
        CryptographicOperations.ZeroMemory(secret);
        byte[] clear = new byte[blob.Length - cipherOffset];
        try
        {
            using AesGcm gcm = new AesGcm(key, TagLength);
            // The associated data is everything before the nonce, so MAGIC, mode, iterations and
            // salt are all authenticated; changing the iteration count fails decryption.
            gcm.Decrypt(blob.Slice(nonceOffset, NonceLength), blob[cipherOffset..], blob.Slice(tagOffset, TagLength),
                clear, blob[..nonceOffset]);
            return clear;
        }
        catch (CryptographicException)
        {
            // Bad secret and modified bytes are the same refusal: zero the partial
            // plaintext and report no document.
            CryptographicOperations.ZeroMemory(clear);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static byte[] Seal(ReadOnlySpan<byte> content, LocalLockMode mode, string? password, string? pin,
        int iterations)
    {
        // Strength rules are enforced only when sealing; Open accepts any secret of the mode's
        // shape so older files still open.
        if (NeedsPassword(mode) && !IsPasswordAcceptable(password))
        {
            throw new ArgumentException($"The local password has at least {MinPasswordLength} characters.",
                nameof(password));
        }

        if (NeedsPin(mode) && !IsPinAcceptable(pin))
        {
            throw new ArgumentException($"The local PIN has {MinPinLength} to {MaxPinLength} digits.", nameof(pin));
        }

        if (mode == LocalLockMode.None)
        {
            // Mode None writes MAGIC, 0 and the plain content with no integrity protection.
            return [.. _magic, 0, .. content];
        }

        byte[] blob = new byte[_magic.Length + 1 + 4 + SaltLength + NonceLength + TagLength + content.Length];
        _magic.CopyTo(blob, 0);
        int offset = _magic.Length + 1;
        // The mode byte is the enum value cast to a byte, matching the values ReadMode maps back.
        blob[_magic.Length] = (byte)mode;
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(offset), iterations);

        int saltOffset = offset + 4;
        int nonceOffset = saltOffset + SaltLength;
        int tagOffset = nonceOffset + NonceLength;
        int cipherOffset = tagOffset + TagLength;

        // A fresh random salt and nonce per seal keep each key and nonce pair unique even for the
        // same secret.
        RandomNumberGenerator.Fill(blob.AsSpan(saltOffset, SaltLength));
        RandomNumberGenerator.Fill(blob.AsSpan(nonceOffset, NonceLength));

        // The null-forgiving operator holds because the checks above guarantee the mode's secret
        // is present and digit-only.
        byte[] secret = SecretOf(mode, password, pin)!;
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(secret, blob.AsSpan(saltOffset, SaltLength), iterations,
            HashAlgorithmName.SHA256, KeyLength);
        CryptographicOperations.ZeroMemory(secret);
        try
        {
            using AesGcm gcm = new AesGcm(key, TagLength);
            // The header bytes up to the nonce are the associated data, the same slice Open
            // passes, so both sides must keep this layout.
            gcm.Encrypt(blob.AsSpan(nonceOffset, NonceLength), content, blob.AsSpan(cipherOffset),
                blob.AsSpan(tagOffset, TagLength), blob.AsSpan(0, nonceOffset));
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    // Secret bytes fed to PBKDF2; null when the mode's secret is missing.
    private static byte[]? SecretOf(LocalLockMode mode, string? password, string? pin) => mode switch
    {
        LocalLockMode.Password when password is not null => Encoding.UTF8.GetBytes(password),
        LocalLockMode.Pin when pin is not null && pin.All(char.IsAsciiDigit) => Encoding.ASCII.GetBytes(pin),
        LocalLockMode.PasswordAndPin when password is not null && pin is not null && pin.All(char.IsAsciiDigit) =>
            [.. Encoding.UTF8.GetBytes(password), 0x00, .. Encoding.ASCII.GetBytes(pin)],
        _ => null
    };
}
