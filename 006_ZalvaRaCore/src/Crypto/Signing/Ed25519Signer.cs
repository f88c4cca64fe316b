using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Signs with an Ed25519 key whose 32-byte seed is stored in PKCS#8 PEM form.
/// </summary>
public sealed class Ed25519Signer : IDisposable
{
    public const int SeedLength = 32;

    private const string PemLabel = "PRIVATE KEY";

    // PrivateKeyInfo: SEQUENCE(46) { INTEGER 0, AlgorithmIdentifier 1.3.101.112, OCTET STRING { OCTET STRING 32 bytes } }.
    private static readonly byte[] _pkcs8Prefix =
    [
        0x30, 0x2e,
        0x02, 0x01, 0x00,
        0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x70,
        0x04, 0x22, 0x04, 0x20
    ];

    private readonly byte[] _seed;
    private bool _disposed;

    private Ed25519Signer(byte[] seed)
    {
        _seed = seed;

        var publicKey = new byte[Ed25519Verifier.PublicKeyLength];
        // The public key is derived once at construction. It is not cleared on Dispose because it
        // is not secret.
        Ed25519.GeneratePublicKey(_seed, 0, publicKey, 0);
        PublicKey = publicKey;
    }

    /// <summary>
    /// Gets the 32-byte raw public key derived from the seed.
    /// </summary>
    public ReadOnlyMemory<byte> PublicKey { get; }

    /// <summary>
    /// Gets the raw public key encoded as standard Base64.
    /// </summary>
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey.Span);

    /// <summary>
    /// Generates a signer from 32 bytes of system randomness.
    /// </summary>
    public static Ed25519Signer Generate() => new(RandomNumberGenerator.GetBytes(SeedLength));

    /// <summary>
    /// Imports a signer from a raw 32-byte seed.
    /// </summary>
    public static Ed25519Signer FromSeed(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != SeedLength)
        {
            throw new ArgumentException("An Ed25519 seed has 32 bytes.", nameof(seed));
        }

        return new Ed25519Signer(seed.ToArray());
    }

    /// <summary>
    /// Imports a signer from a PEM document labelled <c>PRIVATE KEY</c> containing an unencrypted PKCS#8 Ed25519 key.
    /// </summary>
    /// <exception cref="CryptographicException">The document is not a well-formed Ed25519 key.</exception>
    public static Ed25519Signer FromPem(ReadOnlySpan<char> pem)
    {
        if (!PemEncoding.TryFind(pem, out var fields) ||
            !pem[fields.Label].SequenceEqual(PemLabel))
        {
            throw new CryptographicException("The file is not a PEM private key.");
        }

        var decoded = new byte[fields.DecodedDataLength];
        try
        {
            // Only the exact 48-byte layout with this fixed prefix is accepted. Any other PKCS#8
            // encoding, including one with an attached public key, is rejected.
            if (!Convert.TryFromBase64Chars(pem[fields.Base64Data], decoded, out var written) ||
                written != _pkcs8Prefix.Length + SeedLength ||
                !decoded.AsSpan(0, _pkcs8Prefix.Length).SequenceEqual(_pkcs8Prefix))
            {
                throw new CryptographicException("The private key is not an Ed25519 key.");
            }

            return FromSeed(decoded.AsSpan(_pkcs8Prefix.Length, SeedLength));
        }
        finally
        {
            // The decoded DER contains the seed, so it is cleared on both success and failure.
            // FromSeed keeps its own copy.
            CryptographicOperations.ZeroMemory(decoded);
        }
    }

    /// <summary>
    /// Exports the seed as an unencrypted PKCS#8 PEM document.
    /// The caller owns the returned buffer and should clear it (<see cref="CryptographicOperations.ZeroMemory(Span{char})"/>) after use.
    /// </summary>
    public char[] ExportPem()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var der = new byte[_pkcs8Prefix.Length + SeedLength];
        try
        {
            _pkcs8Prefix.CopyTo(der, 0);
            _seed.CopyTo(der, _pkcs8Prefix.Length);
            return PemEncoding.Write(PemLabel.AsSpan(), der);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(der);
        }
    }

    /// <summary>
    /// Signs a message and returns the 64-byte detached signature.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> message)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The signature length is 2 × 32 = 64 bytes.
        var signature = new byte[Ed25519Verifier.SignatureLength];
        // The message is copied into an array because the library API takes arrays.
        Ed25519.Sign(_seed, 0, message.ToArray(), 0, message.Length, signature, 0);
        return signature;
    }

    /// <summary>
    /// Overwrites the private seed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(_seed);
        _disposed = true;
    }
}
