using System.Formats.Asn1;
using System.Security.Cryptography;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// Reads the key-derivation cost out of an encrypted PKCS#8 key without
/// deriving anything, so a hostile file costs a few bytes of parsing instead
/// of an unbounded key derivation.
/// </summary>
public static class EncryptedKeyInspector
{
    /// <summary>
    /// PBES2 ("pkcs-5 13").
    /// </summary>
    private const string Pbes2 = "1.2.840.113549.1.5.13";

    /// <summary>
    /// PBKDF2 ("pkcs-5 12"), the only key source under PBES2 whose iteration count is read; any
    /// other makes the key unreadable here.
    /// </summary>
    private const string Pbkdf2 = "1.2.840.113549.1.5.12";

    /// <summary>
    /// A ceiling a strong reader will still accept.
    /// Keys generated here use 600,000.
    /// </summary>
    public const long MaxIterations = 10_000_000;

    /// <summary>
    /// Whether <paramref name="der"/> is an encrypted PKCS#8 key with a
    /// PBKDF2 key source, and the iteration count if there is one.
    /// </summary>
    public static bool TryReadIterationCount(ReadOnlyMemory<byte> der, out long iterations)
    {
        // Zero on every false return, which the caller's range check also rejects.
        iterations = 0;
        try
        {
            // The outer sequence holds the encryption algorithm identifier followed by the
            // encrypted data; only the identifier is read.
            AsnReader document = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            AsnReader scheme = document.ReadSequence();
            string algorithm = scheme.ReadObjectIdentifier();
            AsnReader parameters = scheme.ReadSequence();
            // A scheme other than PBES2 is taken as a PBES1-style parameter sequence: a salt octet
            // string followed directly by the count.
            if (algorithm != Pbes2)
            {
                // Skips the salt so the reader stands on the iteration count.
                parameters.ReadOctetString();
                return TryReadCount(parameters, out iterations);
            }
            // PBES2 parameters hold the key-derivation function first and the encryption scheme
            // second; only the first is read.
            AsnReader kdf = parameters.ReadSequence();
            if (kdf.ReadObjectIdentifier() != Pbkdf2)
            {
                return false;
            }
            AsnReader function = kdf.ReadSequence();
            // Skips the PBKDF2 salt, which precedes the iteration count.
            function.ReadOctetString();
            return TryReadCount(function, out iterations);
        }
        catch (AsnContentException)
        {
            // Malformed or unexpected DER reports false rather than throwing, so the caller can
            // give its own structure error.
            return false;
        }
    }

    /// <summary>
    /// Throws if <paramref name="pem"/> is an encrypted key that would cost
    /// too much to derive to even open under a wrong password.
    /// </summary>
    public static void EnsureAcceptableCost(ReadOnlySpan<char> pem)
    {
        // Only the first PEM block found is inspected, and it must carry the encrypted label
        // exactly.
        if (!PemEncoding.TryFind(pem, out PemFields fields) ||
            !pem[fields.Label].SequenceEqual("ENCRYPTED PRIVATE KEY".AsSpan()))
        {
            throw new CryptographicException("The text is not an encrypted private key.");
        }
        // DecodedDataLength is an upper bound, so only the first written bytes are parsed.
        byte[] der = new byte[fields.DecodedDataLength];
        if (!Convert.TryFromBase64Chars(pem[fields.Base64Data], der, out int written) ||
            !TryReadIterationCount(der.AsMemory(0, written), out long iterations))
        {
            throw new CryptographicException("The encrypted private key has an unknown structure.");
        }
        // A clamped oversize count lands on long.MaxValue and a negative one on -1, so both fail
        // here, as does zero.
        if (iterations < 1 || iterations > MaxIterations)
        {
            throw new CryptographicException(
                $"The encrypted private key asks for {iterations} iterations; at most {MaxIterations} are accepted.");
        }
    }

    /// <summary>
    /// Always succeeds once an integer is read; a non-integer throws AsnContentException, which the
    /// caller turns into false.
    /// </summary>
    private static bool TryReadCount(AsnReader reader, out long iterations)
    {
        System.Numerics.BigInteger count = reader.ReadInteger();
        // Clamping keeps a huge DER integer from overflowing the cast while still failing the
        // ceiling check.
        iterations = count > long.MaxValue ? long.MaxValue
            : count < 0 ? -1 : (long)count;
        return true;
    }
}
