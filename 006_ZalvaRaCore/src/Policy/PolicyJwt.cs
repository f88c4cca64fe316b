using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using ZalvaRa.Core.Policy.Json;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The result of verifying a signed policy token (ADR-0032). A token is verified once, in the
/// local service that holds the installer trust keys; consumers read the decoded descriptor and
/// do not decide on signatures themselves.
/// </summary>
public sealed record PolicyJwtResult(
    TunnelPolicy? Policy,
    string? Error,
    string? Detail)
{
  public static PolicyJwtResult Fail(string error, string detail) => new(null, error, detail);

  [MemberNotNullWhen(true, nameof(Policy))]
  public bool Succeeded { [MemberNotNullWhen(true, nameof(Policy))] get => Policy is not null && Error is null; }

  public string? KeyId { get; init; }

  public string? Issuer { get; init; }

  public string? TokenId { get; init; }

  /// <summary>The decoded JOSE header, kept for audit and diagnosis.</summary>
  public string? HeaderJson { get; init; }

  /// <summary>The decoded claims, kept for audit and diagnosis.</summary>
  public string? ClaimsJson { get; init; }
}

/// <summary>
/// The detached policy file: an <c>ES256</c> compact JWS over canonical UTF-8 claims. The same
/// parser runs online and in the local sealed-file verifier (ADR-0032 and ADR-0033).
/// </summary>
public static class PolicyJwt
{
  public const string Algorithm = "ES256";

  /// <summary>The JOSE type (RFC 7515) of the file: the wire form of the policy media type.</summary>
  public const string Type = "zalvara-policy+jwt";

  /// <summary>Upper limit for the complete token.</summary>
  public const int MaxLength = 16 * 1024;

  public const int MaxIssuerLength = 128;

  public const int MaxTokenIdLength = 64;

  /// <summary>True when <paramref name="content"/> starts with a JWS header instead of JSON.</summary>
  public static bool LooksLikeToken (ReadOnlySpan<byte> content)
  {
    // Leading whitespace and the UTF-8 byte-order-mark bytes are skipped so a BOM-prefixed JSON
    // file is still seen as JSON.
    foreach (var value in content)
    {
      if (value is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'
          or 0xbb or 0xbf or 0xef)
        continue;

      // The first other byte decides: an opening brace means plain JSON, anything else a token.
      return value != 0x7b;
    }

    // Empty or whitespace-only content counts as not a token.
    return false;
  }

  /// <summary>Signs a policy into the detached token. The key must be an ECDSA P-256 key.</summary>
  public static string Sign (
      TunnelPolicy policy,
      ECDsa key,
      string issuer,
      long serial,
      DateTimeOffset issuedAt,
      DateTimeOffset? expiresAt)
  {
    ArgumentNullException.ThrowIfNull(policy);
    ArgumentNullException.ThrowIfNull(key);
    ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
    ArgumentOutOfRangeException.ThrowIfLessThan(serial, 1L);
    // ES256 needs a P-256 key; any other size would give a signature that Verify rejects.
    if (key.KeySize != 256)
      throw new ArgumentException("The signing key must be an ECDSA P-256 key.", nameof(key));

    var claims = new PolicyJwtClaims
    {
      Iss = issuer,
      Iat = issuedAt.ToUnixTimeSeconds(),
      Jti = Guid.NewGuid().ToString("N"),
      Serial = serial,
      Purpose = "zalvara/local-policy/v1",
      Policy = TunnelPolicyParser.ToElement(policy)
    };

    if (expiresAt is not null)
      claims.Exp = expiresAt.Value.ToUnixTimeSeconds();

    return CompactJws.Sign(Type, JsonSerializer.SerializeToUtf8Bytes(
        claims, PolicyJsonContext.Default.PolicyJwtClaims), key);
  }

  /// <summary>
  /// Verifies a signed policy against the trusted keys (ADR-0032). Signature first, then the
  /// claims, the serial and the embedded policy.
  /// </summary>
  public static PolicyJwtResult Verify (
      string? token,
      IReadOnlyList<PolicyTrustKey> trustedKeys,
      DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(trustedKeys);

    // Signature, type and length are checked before any claim is read, so unsigned or oversized
    // input never reaches the parser.
    var verified = CompactJws.Verify(token, Type, trustedKeys, false, MaxLength);
    if (!verified.Succeeded)
      return PolicyJwtResult.Fail(verified.Error ?? "policy_invalid",
          verified.Detail ?? "Invalid token.") with
      { HeaderJson = verified.HeaderJson, KeyId = verified.KeyId };

    // The header and key id are carried over onto every result, success or failure, for audit.
    return ReadClaims(verified.Payload, now) with
    { HeaderJson = verified.HeaderJson, KeyId = verified.KeyId };
  }

  private static PolicyJwtResult ReadClaims (byte[] claimsBytes, DateTimeOffset now)
  {
    // Raw claims are kept as text so even a rejected token can be logged as received.
    var claimsJson = Encoding.UTF8.GetString(claimsBytes);

    PolicyJwtClaims? claims;
    try
    {
      claims = JsonSerializer.Deserialize(claimsBytes, PolicyJsonContext.Default.PolicyJwtClaims);
    }
    catch (Exception exception) when (CompactJws.IsDecodingFailure(exception))
    {
      return PolicyJwtResult.Fail("policy_invalid", "The claims are not valid (unknown claim, missing claim or wrong type).") with
      { ClaimsJson = claimsJson };
    }

    // The purpose must match exactly, which keeps an install-options token from passing as a
    // policy.
    if (claims is null
        || !string.Equals(claims.Purpose, "zalvara/local-policy/v1", StringComparison.Ordinal)
        || string.IsNullOrWhiteSpace(claims.Iss) || claims.Iss.Length > MaxIssuerLength
        || string.IsNullOrWhiteSpace(claims.Jti) || claims.Jti.Length > MaxTokenIdLength
        || claims.Serial < 1)
    {
      return PolicyJwtResult.Fail("policy_invalid",
          "The claims must hold iss, jti, a serial of at least 1 and purpose zalvara/local-policy/v1.") with
      { ClaimsJson = claimsJson };
    }

    DateTimeOffset issuedAt;
    DateTimeOffset? expiresAt = null;
    try
    {
      // FromUnixTimeSeconds throws for values outside the DateTimeOffset range; the catch below
      // turns that into a failure.
      issuedAt = DateTimeOffset.FromUnixTimeSeconds(claims.Iat);
      if (claims.Exp is { } exp)
        expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);

      // Future iat or nbf is tolerated up to ClockSkew: with now at 12:00, iat 12:04 passes and
      // 12:06 fails.
      if (issuedAt > now + ClockSkew || claims.Nbf is { } nbf
          && DateTimeOffset.FromUnixTimeSeconds(nbf) > now + ClockSkew)
        return PolicyJwtResult.Fail("policy_invalid", "The policy is not valid yet (iat or nbf in the future).") with
        { ClaimsJson = claimsJson };
    }
    catch (ArgumentOutOfRangeException)
    {
      return PolicyJwtResult.Fail("policy_invalid", "A date claim is out of range.") with
      { ClaimsJson = claimsJson };
    }

    // Expiry is also relaxed by ClockSkew: exp 12:00 still passes at 12:04 and fails from 12:05.
    if (expiresAt is { } expiry && now >= expiry + ClockSkew)
      return PolicyJwtResult.Fail("policy_expired", "The signed policy has expired.") with
      {
        ClaimsJson = claimsJson,
        Issuer = claims.Iss,
        TokenId = claims.Jti
      };

    // The embedded policy is parsed only after signature, claims and dates have all passed.
    var parsed = TunnelPolicyParser.Parse(claims.Policy);
    if (!parsed.Succeeded)
      return PolicyJwtResult.Fail(parsed.Error ?? "policy_invalid", parsed.Detail ?? "Invalid policy.") with
      { ClaimsJson = claimsJson };

    // Serial and dates come from the signed claims, overriding whatever the parsed policy held.
    return new PolicyJwtResult(parsed.Policy with
    {
      Serial = claims.Serial,
      IssuedAt = issuedAt,
      ExpiresAt = expiresAt
    }, null, null)
    {
      Issuer = claims.Iss,
      TokenId = claims.Jti,
      ClaimsJson = claimsJson
    };
  }

  /// <summary>
  /// The allowed time skew between machine and signer (ADR-0032: <c>iat</c>, <c>nbf</c> and
  /// <c>exp</c> are checked with a small clock-skew tolerance).
  /// </summary>
  public static TimeSpan ClockSkew { get; } = TimeSpan.FromMinutes(5);
}
