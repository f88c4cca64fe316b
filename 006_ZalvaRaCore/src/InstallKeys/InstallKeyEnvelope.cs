using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.InstallKeys {
    /// <summary>
    /// Signed deployment package wrapped for an installation key (<c>.vpnkey</c>).
    /// The VPN credentials are never sent as plaintext: the signed package is
    /// encrypted with AES-256-GCM under a key derived from the installation key
    /// (<see cref="InstallKeyDerivation"/>), with a compact JWE envelope
    /// (dir + A256GCM) and the encoded protected header as authenticated data.
    /// Decryption with the right key only transfers the package: the open
    /// refuses anything that is not a deployment package, and the caller
    /// installs it through the usual signature pipeline.
    /// </summary>
    public static class InstallKeyEnvelope {
        public const string Type = "zalvara-installkey+jwe";
        public const string KeyAlgorithm = "dir";

        /// <summary>
        /// Hard size limit of a .vpnkey (1 MiB).
        /// </summary>
        public const int MaxLength = 1048576;
        /// <summary>
        /// AES-GCM takes a 12-byte nonce and a 16-byte tag here, and TryOpen rejects any other IV
        /// or tag length.
        /// </summary>
        private const int IvLength = 12;
        private const int TagLength = 16;

        /// <summary>Sorted header and its base64url, literally the AAD of the AEAD.</summary>
        public static readonly string Header = JoseHeader.Write(
            ("alg", KeyAlgorithm), ("enc", "A256GCM"),
            ("cty", "JWT"), ("typ", Type));

        /// <summary>
        /// The ASCII bytes of this string are the GCM additional data. Changing any header field or
        /// its order changes the AAD, and envelopes sealed before the change would no longer open.
        /// </summary>
        public static readonly string EncodedHeader = Base64Url.EncodeToString(
            Encoding.ASCII.GetBytes(Header));

        /// <summary>
        /// Wraps a deployment package, already signed, with an encrypted
        /// envelope. The caller must keep signing: this only encrypts
        /// bytes it does not interpret.
        /// </summary>
        public static string Seal(string package, InstallKey key, string edition) {
            ArgumentException.ThrowIfNullOrWhiteSpace(package);
            ArgumentNullException.ThrowIfNull(key);
            // A BOM and surrounding whitespace are stripped before detection. The trimmed text,
            // not the caller's original string, is what gets encrypted.
            string content = package.TrimStart('\uFEFF').Trim();
            if (ConfContentDetector.Detect(content) != "package") {
                throw new ArgumentException(
                    "Only a deployment package can be wrapped for an installation key.",
                    nameof(package));
            }
            // The derived key and the clear bytes are both zeroed in the finally block, including
            // when the size check throws.
            byte[] derived = InstallKeyDerivation.DeriveContentKey(key, edition);
            byte[] clear = Encoding.ASCII.GetBytes(content);
            try {
                // Every seal draws a fresh random IV. With AES-GCM, the same IV must never be
                // reused with the same derived key.
                byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
                byte[] ciphertext = new byte[clear.Length];
                byte[] tag = new byte[TagLength];
                byte[] aad = Encoding.ASCII.GetBytes(EncodedHeader);
                using (var gcm = new AesGcm(derived, TagLength)) {
                    gcm.Encrypt(iv, clear, ciphertext, tag, aad);
                }
                // The five segments are header, encrypted key, IV, ciphertext and tag. With "dir"
                // there is no encrypted key, so the second segment stays empty.
                string envelope = string.Join('.', EncodedHeader, string.Empty,
                    Base64Url.EncodeToString(iv),
                    Base64Url.EncodeToString(ciphertext),
                    Base64Url.EncodeToString(tag));
                // The limit applies to the encoded envelope, which is about 4/3 of the clear size.
                // A package of roughly 786,000 bytes already reaches 1 MiB.
                if (envelope.Length > MaxLength) {
                    throw new ArgumentException(
                        $"The wrapped package would be larger than {MaxLength} bytes.",
                        nameof(package));
                }
                return envelope;
            }
            finally {
                CryptographicOperations.ZeroMemory(derived);
                CryptographicOperations.ZeroMemory(clear);
            }
        }

        public static bool IsEnvelope(string? content) {
            if (content is null) return false;
            string text = content.TrimStart('\uFEFF').Trim();
            // This is only a quick shape test (header prefix and four dots). Segment contents are
            // validated by TryOpen.
            return text.StartsWith(EncodedHeader + ".", StringComparison.Ordinal)
                && text.Count(character => character == '.') == 4;
        }

        /// <summary>
        /// Attempts to open a wrapped package. On a wrong key the
        /// authentication tag cannot be produced: the attempt fails without
        /// any oracle on the key, and nothing is consumed — the same file can
        /// be retried with another key. On success returns null and exposes
        /// the deployment package, which must still go through signature
        /// validation before any install.
        /// </summary>
        public static string? TryOpen(string envelope, InstallKey key, string edition,
            out string? package, out string? detail) {
            ArgumentNullException.ThrowIfNull(key);
            package = null;
            detail = null;
            // Up to 16 characters beyond MaxLength are accepted here because the BOM and
            // whitespace are trimmed only after this check.
            if (envelope is null || envelope.Length > MaxLength + 16) {
                detail = $"The file is empty or larger than {MaxLength} bytes.";
                return "install_key_envelope_invalid";
            }
            string[] segments = envelope.TrimStart('\uFEFF').Trim().Split('.');
            // The segment rules mirror Seal: five segments, the second one empty, all others
            // non-empty base64url.
            if (segments.Length != 5
                || segments[1].Length != 0
                || segments[0].Length == 0
                || segments[2].Length == 0
                || segments[3].Length == 0
                || segments[4].Length == 0
                || !segments.All(CompactJws.IsBase64Url)) {
                detail = "The file is not a compact JWE of an installation key " +
                    "(five base64url segments, the second one empty).";
                return "install_key_envelope_invalid";
            }
            // This is an exact ordinal comparison with the sealed header, with no JSON parsing.
            // The header is also the AAD, so any other header could never authenticate.
            if (!string.Equals(segments[0], EncodedHeader, StringComparison.Ordinal)) {
                detail = $"The protected header must be exactly {Header}.";
                return "install_key_unexpected_type";
            }

            byte[]? derived = null;
            byte[]? clear = null;
            try {
                byte[] iv = Base64Url.DecodeFromChars(segments[2].AsSpan());
                byte[] ciphertext = Base64Url.DecodeFromChars(segments[3].AsSpan());
                byte[] tag = Base64Url.DecodeFromChars(segments[4].AsSpan());
                // An empty ciphertext is refused, so a successful open always yields some content
                // to detect.
                if (iv.Length != IvLength || tag.Length != TagLength || ciphertext.Length == 0) {
                    detail = "The file has an invalid IV, tag or content length.";
                    return "install_key_envelope_invalid";
                }
                derived = InstallKeyDerivation.DeriveContentKey(key, edition);
                clear = new byte[ciphertext.Length];
                byte[] aad = Encoding.ASCII.GetBytes(EncodedHeader);
                using (var gcm = new AesGcm(derived, TagLength)) {
                    // Decrypt throws AuthenticationTagMismatchException on a wrong key or altered
                    // bytes. In that case clear is never read.
                    gcm.Decrypt(iv, ciphertext, tag, clear, aad);
                }
                // The tag passed: only the issuer could have produced this
                // content, but its signature stays to be verified by the usual
                // pipeline — this function transfers the content, it does not
                // authenticate the issuer.
                string content = new UTF8Encoding(false, throwOnInvalidBytes: true)
                    .GetString(clear);
                // Strict UTF-8 decoding throws DecoderFallbackException, an ArgumentException,
                // which the second catch reports as an invalid envelope.
                if (ConfContentDetector.Detect(content) != "package") {
                    detail = "The decrypted content is not a deployment package.";
                    return "install_key_content_invalid";
                }
                package = content;
                return null;
            }
            catch (AuthenticationTagMismatchException) {
                detail = "The installation key does not open this file " +
                    "(wrong key, or altered file).";
                return "install_key_incorrect";
            }
            catch (Exception exception) when (exception is CryptographicException
                    or FormatException or ArgumentException) {
                detail = "The file cannot be decrypted: it was altered or is not of this format.";
                return "install_key_envelope_invalid";
            }
            finally {
                // The derived key and the clear bytes are zeroed on every path, including the
                // early returns inside the try block.
                if (derived is not null) CryptographicOperations.ZeroMemory(derived);
                if (clear is not null) CryptographicOperations.ZeroMemory(clear);
            }
        }
    }
}
