using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The outcome of verifying a detached <c>ES256</c> compact JWS (a token, for short).
/// </summary>
public sealed record CompactJwsResult(byte[]? Payload, string? Error, string? Detail)
{
  /// <summary>
  /// The payload is left null on failure, so Succeeded stays false even if the error text is empty.
  /// </summary>
  public static CompactJwsResult Fail(string error, string detail) => new(null, error, detail);

  /// <summary>
  /// Success needs both a payload and no error; a payload alongside an error still counts as
  /// failure.
  /// </summary>
  [MemberNotNullWhen(true, nameof(Payload))]
  public bool Succeeded { [MemberNotNullWhen(true, nameof(Payload))] get => Payload is not null && Error is null; }

  /// <summary>False when <c>alg</c> is <c>none</c> (accepted for an unsigned token).</summary>
  public bool IsSigned { get; init; }

  public string? KeyId { get; init; }

  /// <summary>The decoded JOSE header, kept by the caller for audit and diagnostics.</summary>
  public string? HeaderJson { get; init; }
}
