using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Why a delivery was turned away before it could act.
/// </summary>
public enum RemoteCommandRejection
{
    /// <summary>
    /// The default value means the delivery was not turned away.
    /// </summary>
    None,
    Malformed,
    UnknownKey,
    RetiredKey,
    UnsignablePayload,
    InvalidSignature,
    WrongTarget,
    WrongOrganization,
    InvalidDate,
    InvalidLifetime,
    NotYetValid,
    Expired,
    /// <summary>
    /// Set when the signing keys are no longer trusted, matching
    /// SigningKeyRingStatus.ReactivationRequired.
    /// </summary>
    ReactivationRequired,
}
