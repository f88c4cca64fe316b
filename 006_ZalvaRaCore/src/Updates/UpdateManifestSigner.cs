using System.Diagnostics.CodeAnalysis;
using ZalvaRa.Core.Crypto.Signing;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// Holds the Ed25519 and ML-DSA-87 halves of the update signing key pair.
/// </summary>
/// <remarks>
/// <para>
/// Instances own their key material and <b>must be disposed</b>.
/// </para>
/// </remarks>
public sealed class UpdateManifestSigner : IDisposable
{
    readonly Ed25519Signer _ed25519;
    readonly MlDsa87Signer _mlDsa;

    /// <summary>Pairs two key halves. Both are required; neither is optional.</summary>
    public UpdateManifestSigner(Ed25519Signer ed25519, MlDsa87Signer mlDsa)
    {
        // Both halves are checked before anything is stored, so a half-built signer never exists
        // and Dispose never meets a null field.
        ArgumentNullException.ThrowIfNull(ed25519, nameof(ed25519));
        ArgumentNullException.ThrowIfNull(mlDsa, nameof(mlDsa));
        _ed25519 = ed25519;
        _mlDsa = mlDsa;

        // KeyId and PublicKeyPair are computed once from both public keys; the classical key comes
        // first in both calls, and swapping the order would give a different identifier for the
        // same pair.
        KeyId = UpdateSigningKey.KeyIdOf(ed25519.PublicKey.Span, mlDsa.SubjectPublicKeyInfo.Span);
        PublicKeyPair = UpdateSigningKey.FormatPair(ed25519.PublicKey.Span, mlDsa.SubjectPublicKeyInfo.Span);
    }

    /// <summary>Identifier of the verification pair these keys belong to.</summary>
    public string KeyId { get; }

    /// <summary>The Ed25519 + ML-DSA-87 public keys in formatted form.</summary>
    public string PublicKeyPair { get; }

    /// <summary>Generates a fresh keypair on each half.</summary>
    public static UpdateManifestSigner Generate() => new(Ed25519Signer.Generate(), MlDsa87Signer.Generate());

    /// <summary>Imports the two halves from seeds.</summary>
    public static UpdateManifestSigner FromSeeds(ReadOnlySpan<byte> ed25519Seed, ReadOnlySpan<byte> mlDsaSeed) =>
        new(Ed25519Signer.FromSeed(ed25519Seed), MlDsa87Signer.FromSeed(mlDsaSeed));

    /// <summary>
    /// Exports the classical half as private-key armour. The caller owns and must clear the result.
    /// </summary>
    public char[] ExportEd25519Pem() => _ed25519.ExportPem();

    /// <summary>
    /// Exports the post-quantum half as private-key armour. The caller owns and must clear the result.
    /// </summary>
    public char[] ExportMlDsaPem() => _mlDsa.ExportPem();

    /// <summary>
    /// Signs arbitrary bytes with the classical half.
    /// </summary>
    public byte[] SignEd25519(ReadOnlySpan<byte> message) => _ed25519.Sign(message);

    /// <summary>
    /// Signs arbitrary bytes with the post-quantum half.
    /// </summary>
    public byte[] SignMlDsa(ReadOnlySpan<byte> message) => _mlDsa.Sign(message);

    /// <inheritdoc/>
    public void Dispose()
    {
        // The signer owns both halves, so disposing it disposes the keys passed in; callers must
        // not keep using those key objects afterwards.
        _ed25519.Dispose();
        _mlDsa.Dispose();
    }
}
