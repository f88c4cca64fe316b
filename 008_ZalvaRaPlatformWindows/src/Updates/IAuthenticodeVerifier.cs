using Microsoft.Win32.SafeHandles;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Verifies the Authenticode signature of a file under the machine's certificate configuration.
/// </summary>
/// <remarks>
/// The seam keeps the native trust call behind an interface, so the package rules — what
/// counts as the expected publisher — can be exercised with a fake.
/// </remarks>
public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Verifies the signature of the opened file. <see cref="AuthenticodeResult.Signer"/> is the
    /// first certificate of the signer chain, which the caller compares against the expected
    /// publisher.
    /// </summary>
    AuthenticodeResult Verify(string path, SafeFileHandle file);
}

/// <summary>
/// Why an Authenticode verdict was not success.
/// </summary>
/// <remarks>
/// These follow the trust errors Microsoft documents, so an operator sees the same nouns in
/// the refusal as in the signing product.
/// </remarks>
public enum AuthenticodeFailure
{
    /// <summary>The signature verified.</summary>
    None,

    /// <summary>No signature is present (TRUST_E_NOSIGNATURE, or the file has none).</summary>
    NotSigned,

    /// <summary>The signature is malformed, altered, or does not verify (TRUST_E_BAD_DIGEST).</summary>
    InvalidSignature,

    /// <summary>The signing certificate, or a certificate in its chain, is revoked (CERT_E_REVOKED).</summary>
    Revoked,

    /// <summary>A certificate in the chain is explicitly distrusted (TRUST_E_EXPLICIT_DISTRUST).</summary>
    Distrusted,

    /// <summary>The chain does not lead to a configured trust anchor (CERT_E_UNTRUSTEDROOT).</summary>
    UntrustedChain,

    /// <summary>The signature verified, but the signer is not the expected publisher.</summary>
    UnexpectedPublisher,

    /// <summary>
    /// No trust provider is available for the verification action (TRUST_E_ACTION_UNKNOWN).
    /// </summary>
    NoTrustConfigured,
}
