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
