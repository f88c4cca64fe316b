using System.Security.Cryptography;
using ZalvaRa.Core.Crypto.Jose;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// An admin's P-256 key-agreement pair for reading a group's secrets. The public half goes to the API as
/// the grant's <c>subjectPublicKeyInfo</c> (<see cref="PublicKeyBase64"/>).
///
/// - It can be generated fresh, or imported from the admin's existing PEM files.
/// </summary>
public sealed class DeploymentPrivateKey : IDisposable
{
    private readonly System.Security.Cryptography.ECDiffieHellman _key;

    private DeploymentPrivateKey(System.Security.Cryptography.ECDiffieHellman key)
    {
        _key = key;
        // The id is fixed at construction from the key itself, so it matches the thumbprint of the
        // public half.
        KeyId = JwkThumbprint.Of(key);
    }

    public string KeyId { get; }

    /// <summary>
    /// Reads the private keys out of a PEM, the form the admin's other key files are in.
    ///
    /// Only blocks labelled <c>PRIVATE KEY</c> are read; other blocks are skipped. Each one read must
    /// import as a P-256 key.
    /// </summary>
    public static IReadOnlyList<DeploymentPrivateKey> FromPem(ReadOnlySpan<char> pem)
    {
        var found = new List<DeploymentPrivateKey>();
        // A PEM with no private key blocks gives an empty list, not an error.
        while (PemEncoding.TryFind(pem, out var field))
        {
            if (pem[field.Label].SequenceEqual("PRIVATE KEY".AsSpan()))
            {
                // DecodedDataLength is an upper bound, so only the first written bytes are passed
                // to the import.
                var der = new byte[field.DecodedDataLength];
                try
                {
                    if (!Convert.TryFromBase64Chars(pem[field.Base64Data], der, out var written))
                        throw new CryptographicException("A deployment key is not valid base64.");

                    var ecdh = System.Security.Cryptography.ECDiffieHellman.Create();
                    ecdh.ImportPkcs8PrivateKey(der.AsSpan(0, written), out _);
                    // A key on another curve would import fine, so the size and curve are checked
                    // here; the instance is disposed before throwing because nothing else owns it
                    // yet.
                    if (ecdh.KeySize != 256 || ecdh.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                    {
                        ecdh.Dispose();
                        throw new CryptographicException("A deployment key is not a P-256 key.");
                    }

                    found.Add(new DeploymentPrivateKey(ecdh));
                }
                finally { CryptographicOperations.ZeroMemory(der); }
            }
            // Advance past the whole block, skipped or not, so the next TryFind starts after it;
            // without this the loop would find the same block forever.
            pem = pem[field.Location.End..];
        }
        return found;
    }

    public static DeploymentPrivateKey FromKey(System.Security.Cryptography.ECDiffieHellman key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Takes ownership of the key: disposing this object disposes it.
        return new DeploymentPrivateKey(key);
    }

    /// <summary>What goes in the grant's <c>subjectPublicKeyInfo</c>.</summary>
    public string PublicKeyBase64() => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public void Dispose() => _key.Dispose();

    /// <summary>The ECDH agreement with an ephemeral public key, for reading what was sealed to us.</summary>
    internal byte[] Agree(System.Security.Cryptography.ECParameters ephemeral)
    {
        // Importing the ephemeral parameters into a key object lets the platform reject points it
        // cannot use before agreement.
        using var peer = System.Security.Cryptography.ECDiffieHellman.Create(ephemeral);
        return _key.DeriveRawSecretAgreement(peer.PublicKey);
    }
}
