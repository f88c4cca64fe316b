using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Signs with an ML-DSA-87 key.
/// </summary>
public sealed class MlDsa87Signer : IDisposable
{
    public const int SeedLength = 32;
    private const string PemLabel = "PRIVATE KEY";

    // PrivateKeyInfo: SEQUENCE(52) { INTEGER 0, AlgorithmIdentifier 2.16.840.1.101.3.4.3.19, OCTET STRING { [0] 32-byte seed } }.
    private static readonly byte[] _pkcs8Prefix =
    [
        0x30, 0x34,
        0x02, 0x01, 0x00,
        0x30, 0x0b, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x03, 0x13,
        0x04, 0x22, 0x80, 0x20
    ];

    private readonly byte[] _seed;
    private readonly MLDsaPrivateKeyParameters _key;
    private bool _disposed;

    private MlDsa87Signer(byte[] seed)
    {
        _seed = seed;
        // The full private key is expanded from the seed once, at construction.
        _key = MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, _seed);
        SubjectPublicKeyInfo = MlDsa87Verifier.EncodeSubjectPublicKeyInfo(_key.GetPublicKeyEncoded());
    }

    /// <summary>
    /// Gets the ASN.1-encoded SubjectPublicKeyInfo identifying this signer.
    /// </summary>
    public ReadOnlyMemory<byte> SubjectPublicKeyInfo { get; }

    /// <summary>
    /// Generates a signer from 32 bytes of system randomness.
    /// </summary>
    public static MlDsa87Signer Generate() => new(RandomNumberGenerator.GetBytes(SeedLength));

    /// <summary>
    /// Imports a signer from a raw 32-byte seed.
    /// </summary>
    public static MlDsa87Signer FromSeed(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != SeedLength)
        {
            throw new ArgumentException("An ML-DSA seed has 32 bytes.", nameof(seed));
        }

        return new MlDsa87Signer(seed.ToArray());
    }

    /// <summary>
    /// Imports a signer from a PEM document labelled <c>PRIVATE KEY</c> containing an unencrypted PKCS#8 ML-DSA-87 key stored as 32-byte seed.
    /// </summary>
    public static MlDsa87Signer FromPem(ReadOnlySpan<char> pem)
    {
        if (!PemEncoding.TryFind(pem, out var fields) ||
            !pem[fields.Label].SequenceEqual(PemLabel))
        {
            throw new CryptographicException("The file is not a PEM private key.");
        }

        var decoded = new byte[fields.DecodedDataLength];
        try
        {
            if (!Convert.TryFromBase64Chars(pem[fields.Base64Data], decoded, out var written) ||
                written != _pkcs8Prefix.Length + SeedLength ||
                !decoded.AsSpan(0, _pkcs8Prefix.Length).SequenceEqual(_pkcs8Prefix))
            {
                throw new CryptographicException("The private key is not an ML-DSA-87 key in its seed form.");
            }

            return FromSeed(decoded.AsSpan(_pkcs8Prefix.Length, SeedLength));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decoded);
        }
    }

    /// <summary>
    /// Exports the 32-byte seed as an unencrypted PEM document.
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
    /// Signs a message with fresh randomness and returns the 4627-byte signature.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> message)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Hedged signing mixes fresh randomness into each signature, so signing the same message
        // twice gives different bytes.
        var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_87, deterministic: false);
        signer.Init(forSigning: true, new ParametersWithRandom(_key, new SecureRandom()));
        signer.BlockUpdate(message);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Overwrites the seed.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            CryptographicOperations.ZeroMemory(_seed);
            _disposed = true;
        }
    }
}
