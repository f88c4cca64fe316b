/*
 * Turns a typed installation key into derived secrets and uses them to open a downloaded envelope.
 * TryParse gives the normalized ASCII bytes of a key that Inspect accepts. Hkdf then uses a salt
 * built from the edition identifier to derive two values under separate info strings: a 16-byte
 * locator shown as hex, and a 32-byte AES key. Open checks the text shape of a five-segment
 * compact envelope before any derivation. It then passes the derived key, IV, ciphertext, tag and
 * encoded header to a decrypt function, which by default is the bcrypt-based NativeGcmDecrypt.
 * Derived and intermediate secrets are cleared once used.
 */
namespace ZalvaRa.Installer.Actions;

using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Torrotia.Licences.Contrats;

/// <summary>
/// Installation key mechanics: key check, derivations, locator and envelope opening.
/// </summary>
public static class InstallKeyCrypto
{
    /// <summary>
    /// Results of Inspect, compared as strings by callers such as InstallKeyFetcher.
    /// </summary>
    public const string KeyMatches = "matches";

    public const string KeyInvalid = "invalid";

    public const string KeyWrongProduct = "wrong_product";

    /// <summary>JOSE header of the single v2 serialisation.</summary>
    public const string Header = "{\"alg\":\"dir\",\"enc\":\"A256GCM\",\"cty\":\"JWT\",\"typ\":\"zalvara-installkey+jwe\"}";

    /// <summary>
    /// HKDF info for the locator. It differs from ContentInfo, so the same key and salt yield
    /// separate locator and content-key outputs.
    /// </summary>
    public const string LocatorInfo = "zalvara/install-key/v2/locator";

    public const string ContentInfo = "zalvara/install-key/v2/content";

    /// <summary>
    /// Results of Open. "ok" comes with a package, "invalid" means the text fails the envelope
    /// shape checks, and "wrong_key" means the decrypt function returned null.
    /// </summary>
    public const string OpenSucceeded = "ok";

    public const string OpenInvalid = "invalid";

    public const string OpenWrongKey = "wrong_key";

    /// <summary>
    /// GCM nonce length in bytes that Open requires. TagLength also serves as the byte length of
    /// the locator.
    /// </summary>
    private const int IvLength = 12;

    private const int TagLength = 16;

    /// <summary>
    /// Computed once from Header. Open requires the first segment to equal it exactly, so any
    /// change to the spacing or key order of Header changes this value and makes older envelopes
    /// fail the shape check.
    /// </summary>
    public static string EncodedHeader { get; } = Base64UrlEncode(Encoding.ASCII.GetBytes(Header));

    /// <summary>
    /// Salt joins this prefix with the edition, e.g. edition "pro" gives
    /// "zalvara/install-key/v2|pro".
    /// </summary>
    public const string SaltPrefix = "zalvara/install-key/v2|";

    /// <summary>Check of one installation key produced by user input.</summary>
    public static string Inspect(string input) =>
        ProductKey.Check(input, TorrotiaProduct.V1) switch
        {
            ProductKeyStatus.Matches => InstallKeyCrypto.KeyMatches,
            ProductKeyStatus.WrongKeyOrProduct => InstallKeyCrypto.KeyWrongProduct,
            _ => InstallKeyCrypto.KeyInvalid,
        };

    /// <summary>Canonical 25 characters when the key is of this product.</summary>
    public static byte[] TryParse(string input) =>
        Inspect(input) == KeyMatches ? Encoding.ASCII.GetBytes(ProductKey.Normalize(input)) : null;

    /// <summary>
    /// Accepts 1 to 128 characters, each an ASCII letter, digit, '.', '-' or '_'. Null, empty,
    /// longer input or any other character, non-ASCII letters included, gives false, which keeps
    /// the salt pure ASCII.
    /// </summary>
    public static bool IsEdition(string edition)
    {
        if (edition == null || edition.Length == 0 || edition.Length > 128)
        {
            return false;
        }

        foreach (var character in edition)
        {
            if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '.' || character == '-' || character == '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Salt of an edition: "zalvara/install-key/v2|" followed by the identifier.</summary>
    public static byte[] Salt(string edition)
    {
        // Salt throws here instead of producing a salt from an empty or non-ASCII edition. Both
        // Locator and Open therefore fail before any derivation on a bad edition.
        if (!IsEdition(edition))
        {
            throw new ArgumentException("Invalid edition identifier.", nameof(edition));
        }

        return Encoding.ASCII.GetBytes(SaltPrefix + edition);
    }

    /// <summary>HKDF-SHA-256 (RFC 5869): extraction then expansion.</summary>
    public static byte[] Hkdf(byte[] inputKeyMaterial, byte[] salt, byte[] info, int length)
    {
        if (inputKeyMaterial == null || salt == null || info == null)
        {
            throw new ArgumentNullException(inputKeyMaterial == null ? nameof(inputKeyMaterial) : salt == null ? nameof(salt) : nameof(info));
        }

        // The block counter is a single byte (1 to 255) and each SHA-256 block is 32 bytes, so at
        // most 255 × 32 = 8160 bytes can be produced.
        if (length <= 0 || length > 255 * 32)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        byte[] pseudoRandomKey;
        // Extraction computes PRK = HMAC(salt, input key material). An empty salt is replaced by
        // 32 zero bytes, as RFC 5869 prescribes for an absent salt.
        using (var extractor = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt))
        {
            pseudoRandomKey = extractor.ComputeHash(inputKeyMaterial);
        }

        var result = new byte[length];
        var block = Array.Empty<byte>();
        try
        {
            using var expander = new HMACSHA256(pseudoRandomKey);
            // Expansion computes T(n) = HMAC(PRK, T(n-1) | info | n), starting from an empty T(0),
            // and appends blocks until length is reached, truncating the last one. Example: length
            // 40 takes all 32 bytes of T(1) and the first 8 bytes of T(2).
            for (int produced = 0, counter = 1; produced < length; counter++)
            {
                var input = new byte[block.Length + info.Length + 1];
                Buffer.BlockCopy(block, 0, input, 0, block.Length);
                Buffer.BlockCopy(info, 0, input, block.Length, info.Length);
                input[input.Length - 1] = (byte)counter;

                // Previous HMAC already consumed: cleared before the reassignment.
                Array.Clear(block, 0, block.Length);
                block = expander.ComputeHash(input);
                Array.Clear(input, 0, input.Length);

                int copied = Math.Min(block.Length, length - produced);
                Buffer.BlockCopy(block, 0, result, produced, copied);
                produced += copied;
            }
        }
        finally
        {
            // Clearing in finally wipes the PRK and the last block even if an HMAC call throws.
            // The result itself is returned uncleared and belongs to the caller.
            Array.Clear(pseudoRandomKey, 0, pseudoRandomKey.Length);
            Array.Clear(block, 0, block.Length);
        }

        return result;
    }

    /// <summary>Locator: 32 lower-case hexadecimal characters (16 first bytes of the HKDF).</summary>
    public static string Locator(byte[] key, string edition)
    {
        // The 16 derived bytes become two lowercase hex digits each, 32 characters in all; e.g. a
        // first byte 0x0a starts the locator with "0a".
        var derived = Hkdf(key, Salt(edition), Encoding.ASCII.GetBytes(LocatorInfo), TagLength);
        var result = new StringBuilder(2 * TagLength);
        foreach (var octet in derived)
        {
            result.Append(octet.ToString("x2", CultureInfo.InvariantCulture));
        }

        return result.ToString();
    }

    /// <summary>Minimum check before any derivation or cryptographic operation: five segments, exact header and an empty encrypted-key segment.</summary>
    public static bool IsEnvelope(string[] segments) =>
        segments != null
        && segments.Length == 5
        && segments[0] == InstallKeyCrypto.EncodedHeader
        && segments[1].Length == 0;

    /// <summary>
    /// Opening of the envelope with the installation key: package bytes on success,
    /// otherwise an explicit outcome without content.
    /// </summary>
    public static string Open(byte[] content, byte[] key, string edition, out byte[] package) =>
        Open(content, key, edition, NativeGcmDecrypt, out package);

    /// <summary>Opening with an injectable decryption (tests and non-Windows hosts).</summary>
    public static string Open(byte[] content, byte[] key, string edition, Func<byte[], byte[], byte[], byte[], byte[], byte[]> decrypt, out byte[] package)
    {
        if (content == null || key == null || decrypt == null)
        {
            throw new ArgumentNullException(content == null ? nameof(content) : key == null ? nameof(key) : nameof(decrypt));
        }

        package = null;

        // Identical ASCII content with or without BOM, non-ASCII byte invalidates.
        int offset = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
        // Any byte above 127 returns invalid before decoding, so Encoding.ASCII never has to
        // substitute a character.
        for (int index = offset; index < content.Length; index++)
        {
            if (content[index] > 127)
            {
                return InstallKeyCrypto.OpenInvalid;
            }
        }

        // Trim removes surrounding whitespace such as a final line break. The dots separate
        // header, empty encrypted key, IV, ciphertext and tag.
        var segments = Encoding.ASCII.GetString(content, offset, content.Length - offset).Trim().Split('.');
        if (!IsEnvelope(segments))
        {
            return InstallKeyCrypto.OpenInvalid;
        }

        var iv = InstallKeyCrypto.Base64UrlDecode(segments[2]);
        var ciphertext = InstallKeyCrypto.Base64UrlDecode(segments[3]);
        var tag = InstallKeyCrypto.Base64UrlDecode(segments[4]);
        // A failed decoding yields null. A 12-byte IV, a 16-byte tag and a non-empty ciphertext
        // are required before the key is derived.
        if (iv == null || ciphertext == null || tag == null || iv.Length != IvLength || tag.Length != TagLength || ciphertext.Length == 0)
        {
            return InstallKeyCrypto.OpenInvalid;
        }

        // 32 bytes make an AES-256 key. The salt is the same as for the locator; only the info
        // string differs.
        var derived = Hkdf(key, Salt(edition), System.Text.Encoding.ASCII.GetBytes(ContentInfo), 32);
        try
        {
            package = decrypt(derived, iv, ciphertext, tag, System.Text.Encoding.ASCII.GetBytes(segments[0]));
            // The associated data passed above is the ASCII of the encoded header, so an altered
            // header fails authentication. A null package is reported as wrong key.
            return package == null ? InstallKeyCrypto.OpenWrongKey : InstallKeyCrypto.OpenSucceeded;
        }
        finally
        {
            // The derived key is cleared whatever the decrypt function does, including when it
            // throws.
            Array.Clear(derived, 0, derived.Length);
        }
    }

    /// <summary>Native Windows decryption A256GCM (bcrypt.dll, no external dependency package). Tag mismatch: null, never a partial package.</summary>
    public static byte[] NativeGcmDecrypt(byte[] key, byte[] iv, byte[] ciphertext, byte[] tag, byte[] associatedData)
    {
        if (key == null || iv == null || ciphertext == null || tag == null || associatedData == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        var algorithm = IntPtr.Zero;
        var keyHandle = IntPtr.Zero;
        // The arrays are pinned so the addresses stored in authInfo stay valid while BCryptDecrypt
        // runs. They are freed in finally.
        var nonceHandle = GCHandle.Alloc(iv, GCHandleType.Pinned);
        var tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
        var aadHandle = GCHandle.Alloc(associatedData, GCHandleType.Pinned);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            Check(NativeMethods.BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0));

            // The property value is a UTF-16 string, and its terminating null is counted in the
            // length.
            var mode = System.Text.Encoding.Unicode.GetBytes("ChainingModeGCM\0");
            Check(NativeMethods.BCryptSetProperty(algorithm, "ChainingMode", mode, mode.Length, 0));
            Check(NativeMethods.BCryptGenerateSymmetricKey(algorithm, out keyHandle, IntPtr.Zero, 0, key, key.Length, 0));

            var authInfo = new NativeMethods.AuthenticatedCipherModeInfo
            {
                Size = Marshal.SizeOf<NativeMethods.AuthenticatedCipherModeInfo>(),
                InfoVersion = 1,
                Nonce = nonceHandle.AddrOfPinnedObject(),
                NonceLength = iv.Length,
                AuthData = aadHandle.AddrOfPinnedObject(),
                AuthDataLength = associatedData.Length,
                Tag = tagHandle.AddrOfPinnedObject(),
                TagLength = tag.Length,
            };

            // One call decrypts the whole ciphertext and checks the tag given in authInfo. The
            // plaintext buffer is as long as the ciphertext.
            var status = NativeMethods.BCryptDecrypt(keyHandle, ciphertext, ciphertext.Length, ref authInfo, null, 0, plaintext, plaintext.Length, out int written, 0);
            // A tag mismatch is an expected outcome: the buffer is cleared and null is returned.
            // Every other nonzero status goes to Check and throws.
            if (status == NativeMethods.StatusAuthTagMismatch)
            {
                Array.Clear(plaintext, 0, plaintext.Length);
                return null;
            }

            Check(status);
            if (written != plaintext.Length)
            {
                throw new CryptographicException("Unexpected length of the decrypted content.");
            }

            return plaintext;
        }
        finally
        {
            // The key is destroyed before its provider is closed. Each handle is released only if
            // it was actually opened.
            if (keyHandle != IntPtr.Zero)
            {
                NativeMethods.BCryptDestroyKey(keyHandle);
            }

            if (algorithm != IntPtr.Zero)
            {
                NativeMethods.BCryptCloseAlgorithmProvider(algorithm, 0);
            }

            nonceHandle.Free();
            tagHandle.Free();
            aadHandle.Free();
        }
    }

    /// <summary>
    /// bcrypt.dll P/Invoke. Signatures in line with the Windows documentation.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// NativeGcmDecrypt compares against this status to tell a failed tag check apart from
        /// other errors.
        /// </summary>
        public const int StatusAuthTagMismatch = unchecked((int)0xC000A002);

        /// <summary>
        /// The sequential layout mirrors the native authenticated cipher mode info structure, so
        /// field order and types must match it. Fields not set by NativeGcmDecrypt stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AuthenticatedCipherModeInfo
        {
            public int Size;

            public int InfoVersion;

            public IntPtr Nonce;

            public int NonceLength;

            public IntPtr AuthData;

            public int AuthDataLength;

            public IntPtr Tag;

            public int TagLength;

            public IntPtr MacContext;

            public int MacContextLength;

            public int AadLength;

            public long DataLength;

            public int Flags;
        }

        /// <summary>
        /// With the System32 search path, bcrypt.dll is loaded only from the system directory.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string algorithmId, string implementation, int flags);

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

        [DllImport("bcrypt.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags);

        [DllImport("bcrypt.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputLength, ref AuthenticatedCipherModeInfo paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags);

        [DllImport("bcrypt.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptDestroyKey(IntPtr key);

        [DllImport("bcrypt.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);
    }

    /// <summary>Base64url encoding without padding (RFC 7515).</summary>
    public static string Base64UrlEncode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Base64url decoding without padding: null for invalid content, padding included or wrong characters.</summary>
    public static byte[] Base64UrlDecode(string value)
    {
        // No byte count encodes to 4n+1 characters, so such a length is rejected before decoding.
        if (value == null || value.Length % 4 == 1)
        {
            return null;
        }

        foreach (var character in value)
        {
            // '=' is outside this set, so input that already carries padding returns null.
            if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '-' || character == '_'))
            {
                return null;
            }
        }

        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four; e.g. 6 characters get two '=' and 8 get none.
        padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns any nonzero status into a CryptographicException that shows the status as 8 hex
    /// digits.
    /// </summary>
    private static void Check(int status)
    {
        if (status != 0)
        {
            throw new CryptographicException("CNG error 0x" + status.ToString("X8", CultureInfo.InvariantCulture) + ".");
        }
    }
}
