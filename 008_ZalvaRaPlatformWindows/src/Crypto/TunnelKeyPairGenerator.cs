/*
 * Creates and derives tunnel keys through the native tunnel library, using two stack buffers per
 * call. Generate has the library fill both buffers and wraps them as TunnelKey values.
 * DerivePublicKey copies the given private key into one buffer and asks the library for the
 * matching public key. Both methods zero their buffers in finally, whether they return or throw.
 */
using System.Security.Cryptography;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Platform.Windows.Native;
namespace ZalvaRa.Platform.Windows.Crypto;
/// <summary>Generates tunnel key pairs through the native tunnel library.</summary>
public sealed class TunnelKeyPairGenerator : IKeyPairGenerator
{
    /// <summary>
    /// Sets the size of every stack buffer handed to the native calls, which receive only pointers
    /// and no length.
    /// </summary>
    private const int KeyLength = 32;

    /// <inheritdoc />
    public unsafe TunnelKeyPair Generate()
    {
        byte* publicBuffer = stackalloc byte[KeyLength];
        byte* privateBuffer = stackalloc byte[KeyLength];
        var publicBytes = new Span<byte>(publicBuffer, KeyLength);
        var privateBytes = new Span<byte>(privateBuffer, KeyLength);
        try
        {
            TunnelDll.GenerateKeypair(publicBuffer, privateBuffer);
            // TunnelKeyPair takes the private key first, although the native call takes the public
            // buffer first.
            return new TunnelKeyPair(TunnelKey.FromBytes(privateBytes), TunnelKey.FromBytes(publicBytes));
        }
        finally
        {
            // Key material never outlives the call on the stack.
            CryptographicOperations.ZeroMemory(privateBytes);
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }

    /// <inheritdoc />
    public unsafe TunnelKey DerivePublicKey(TunnelKey privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        byte* privateBuffer = stackalloc byte[KeyLength];
        byte* publicBuffer = stackalloc byte[KeyLength];
        var privateBytes = new Span<byte>(privateBuffer, KeyLength);
        var publicBytes = new Span<byte>(publicBuffer, KeyLength);
        try
        {
            privateKey.CopyTo(privateBytes);
            // A false result throws, and the finally block still zeroes both buffers.
            if (!TunnelDll.DerivePublicKey(privateBuffer, publicBuffer))
            {
                throw new CryptographicException("The public key could not be derived.");
            }
            return TunnelKey.FromBytes(publicBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBytes);
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }
}
