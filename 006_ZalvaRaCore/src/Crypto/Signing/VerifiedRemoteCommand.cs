using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// The command inside a signature that has already verified.
/// </summary>
/// <remarks>
/// The one type a trusted clock's signed floor advances from. Construct one
/// only from a signature check that passed.
/// </remarks>
public sealed record VerifiedRemoteCommand(
    string Id,
    string Type,
    JsonElement Payload,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);

/// <summary>The state of a signing-key ring this build may interpret.</summary>
public enum SigningKeyRingStatus
{
    /// <summary>Every configured key is a well-formed P-256 public key.</summary>
    Trusted = 0,

    /// <summary>A configured key is not a well-formed uncompressed P-256 point.</summary>
    Invalid
}
