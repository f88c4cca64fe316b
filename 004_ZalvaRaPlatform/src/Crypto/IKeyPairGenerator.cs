using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Platform.Crypto;

/// <summary>Generates tunnel identity material without storing or displaying the private key.</summary>
public interface IKeyPairGenerator
{
    /// <summary>
    /// The private key in the returned pair is the caller's to store or discard.
    /// </summary>
    TunnelKeyPair Generate();

    /// <summary>
    /// The result must match the public key that Generate pairs with the same private key.
    /// </summary>
    TunnelKey DerivePublicKey(TunnelKey privateKey);
}
