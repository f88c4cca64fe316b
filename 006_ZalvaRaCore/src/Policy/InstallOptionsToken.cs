using System.Security.Cryptography;
using System.Text.Json;

using ZalvaRa.Core.Policy.Json;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The detached install-options token: an <c>ES256</c> compact JWS whose payload carries an
/// <see cref="InstallationPolicy"/> but no <c>policy</c> object, for the installer when no
/// central policy response is being read. The signer and the signing logic are the same as the
/// tenant policy's; the type and the purpose claim give the token its own meaning, so nothing
/// else can be mistaken for these options.
/// </summary>
public static class InstallOptionsToken
{
  /// <summary>The JOSE type of the content (RFC 7515, media-type form).</summary>
  public const string Type = "zalvara-install+jwt";

  /// <summary>The purpose claim of the install-options token.</summary>
  public const string Purpose = "zalvara/install-options/v1";

  /// <summary>The header member that also carries the options.</summary>
  public const string HeaderMember = "vci";

  /// <summary>The longest accepted token.</summary>
  public const int MaxLength = 2048;

  /// <summary>Signs the choices into a detached token. The key must be an ECDSA P-256 key.</summary>
  public static string Sign (
      InstallationPolicy installation,
      ECDsa key,
      long serial,
      DateTimeOffset issuedAt,
      DateTimeOffset? expiresAt)
  {
    // Only the arguments are checked here; a wrong key size is left to CompactJws.Sign.
    ArgumentNullException.ThrowIfNull(installation);
    ArgumentNullException.ThrowIfNull(key);
    // Serial 0 or below is refused so signing and TryVerify agree on the lower bound of 1.
    ArgumentOutOfRangeException.ThrowIfLessThan(serial, 1L);

    var claims = new ZalvaRa.Core.Policy.Json.InstallOptionsClaims
    {
      Purpose = Purpose,
      Serial = serial,
      Iat = issuedAt.ToUnixTimeSeconds(),
      Installation = TunnelPolicyParser.ToElement(installation)
    };

    // A missing expiry leaves exp out of the claims entirely, giving a token that never expires.
    if (expiresAt is { } expires)
      claims.Exp = expires.ToUnixTimeSeconds();

    return CompactJws.Sign(Type,
        JsonSerializer.SerializeToUtf8Bytes(claims, PolicyJsonContext.Default.InstallOptionsClaims),
        key);
  }

  /// <summary>
  /// Verifies the token against the trusted keys and returns the choices it carries. Payload
  /// failures are explicit here because a bad installation choice never invalidates the tunnel
  /// policy that may travel in the same response – the two are verified and rejected apart
  /// (ADR-0033).
  /// </summary>
  public static bool TryVerify (
      string? token,
      IReadOnlyList<PolicyTrustKey> trustedKeys,
      out InstallationPolicy installation,
      out long serial,
      out string? keyId,
      out string? detail)
  {
    ArgumentNullException.ThrowIfNull(trustedKeys);

    // The outs are reset first so every failure path returns the empty policy, serial 0 and no key
    // id.
    installation = InstallationPolicy.Empty;
    serial = 0;
    keyId = null;

    // The false argument is passed the same way for the tunnel policy; the 2048-character limit
    // applies before any decoding.
    var verified = CompactJws.Verify(token, Type, trustedKeys, false, MaxLength);
    if (!verified.Succeeded)
    {
      detail = verified.Detail ?? "The install-options token is not valid.";
      return false;
    }

    ZalvaRa.Core.Policy.Json.InstallOptionsClaims? claims;
    try
    {
      // The payload is non-null here because Succeeded was checked just above.
      claims = JsonSerializer.Deserialize(verified.Payload!,
          ZalvaRa.Core.Policy.Json.PolicyJsonContext.Default.InstallOptionsClaims);
    }
    catch (global::System.Exception exception) when (CompactJws.IsDecodingFailure(exception))
    {
      detail = "The claims of the install-options token are not valid.";
      return false;
    }

    // A wrong purpose stops a token of another kind, signed by the same key, from being read as
    // install options.
    if (claims is null
        || !string.Equals(claims.Purpose, Purpose, StringComparison.Ordinal)
        || claims.Serial < 1)
    {
      detail = $"The install-options token must hold purpose {Purpose} and a serial of at least 1.";
      return false;
    }

    // On failure the parser sets installation and detail itself, so serial and keyId stay at their
    // reset values.
    if (!TunnelPolicyParser.TryParseInstallation(claims.Installation, out installation!, out detail))
      return false;

    serial = claims.Serial;
    keyId = verified.KeyId;
    detail = null;
    return true;
  }
}
