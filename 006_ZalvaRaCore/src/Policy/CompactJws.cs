using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Policy.Json;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The <c>ES256</c> compact JWS (RFC 7515) under every signed document of the product (policy,
/// install options, trust renewal, deployment token): the header names the algorithm, the key
/// (its RFC 7638 thumbprint) and the document type, and the signature is the fixed 64-byte
/// <c>r||s</c> over the two encoded segments.
/// </summary>
public static class CompactJws
{
  /// <summary>The length of an ES256 signature: r and s, 32 bytes each.</summary>
  private const int SignatureLength = 64;

  /// <summary>Signs <paramref name="payload"/> as a token of <paramref name="type"/>. The key must be an ECDSA P-256 key.</summary>
  public static string Sign (string type, byte[] payload, ECDsa key)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(type);
    ArgumentNullException.ThrowIfNull(payload);
    ArgumentNullException.ThrowIfNull(key);
    // The curve is compared by OID, as PolicyTrustKey does when it pins a key.
    if (key.KeySize != 256
        || key.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
      throw new ArgumentException("The signing key must be an ECDSA P-256 key.", nameof(key));

    var header = JoseHeader.Write(("alg", PolicyJwt.Algorithm), ("kid", PolicyTrustKey.KeyIdOf(key)), ("typ", type));
    var signingInput = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header)) + "."
        + Base64Url.EncodeToString(payload);
    var signature = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return signingInput + "." + Base64Url.EncodeToString(signature);
  }

  /// <summary>
  /// Verifies a token of <paramref name="type"/> against the trusted keys and returns its
  /// payload. The key is chosen by the header's <c>kid</c> only; a token of <c>alg</c>
  /// <c>none</c> passes, unsigned, only when <paramref name="allowUnsigned"/> is set.
  /// </summary>
  public static CompactJwsResult Verify (
      string? token,
      string type,
      IReadOnlyList<PolicyTrustKey> trustedKeys,
      bool allowUnsigned,
      int maxLength)
  {
    ArgumentNullException.ThrowIfNull(trustedKeys);

    // The length is checked before any decoding; surrounding whitespace (a final line break of a
    // file) is tolerated.
    if (string.IsNullOrWhiteSpace(token) || token.Length > maxLength)
      return CompactJwsResult.Fail("policy_invalid", $"The token is empty or longer than {maxLength} characters.");

    var segments = token.Trim().Split('.');
    if (segments.Length != 3 || segments[0].Length == 0 || segments[1].Length == 0
        || !segments.All(IsBase64Url))
      return CompactJwsResult.Fail("policy_invalid", "The token is not a compact JWS (three base64url segments).");

    string headerJson;
    PolicyJwtHeader header;
    byte[] payload;
    byte[] signature;
    try
    {
      var headerBytes = Base64Url.DecodeFromChars(segments[0].AsSpan());
      headerJson = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(headerBytes);
      header = JsonSerializer.Deserialize(headerBytes, PolicyJsonContext.Default.PolicyJwtHeader)
          ?? throw new JsonException("The header is null.");
      payload = Base64Url.DecodeFromChars(segments[1].AsSpan());
      signature = Base64Url.DecodeFromChars(segments[2].AsSpan());
    }
    catch (Exception exception) when (IsDecodingFailure(exception))
    {
      return CompactJwsResult.Fail("policy_invalid", "The header must be a JSON object of alg, kid and typ only.");
    }

    // An exact comparison: the deprecated "JWT" type, or the type of another document, fails.
    if (!string.Equals(header.Typ, type, StringComparison.Ordinal))
      return CompactJwsResult.Fail("policy_invalid", $"The token type must be {type}.") with
      { HeaderJson = headerJson };

    if (string.Equals(header.Alg, "none", StringComparison.Ordinal))
    {
      if (!allowUnsigned || segments[2].Length != 0)
        return CompactJwsResult.Fail("policy_signature_invalid", "The token is not signed.") with
        { HeaderJson = headerJson };

      return new CompactJwsResult(payload, null, null) { IsSigned = false, HeaderJson = headerJson };
    }

    if (!string.Equals(header.Alg, PolicyJwt.Algorithm, StringComparison.Ordinal))
      return CompactJwsResult.Fail("policy_signature_invalid", $"The algorithm must be {PolicyJwt.Algorithm}.") with
      { HeaderJson = headerJson, KeyId = header.Kid };

    // A kid that names no trusted key never falls through to another key.
    var key = trustedKeys.FirstOrDefault(candidate => string.Equals(candidate.KeyId, header.Kid, StringComparison.Ordinal));
    if (key is null)
      return CompactJwsResult.Fail("policy_signature_invalid", $"The token is signed by the key {header.Kid}, which is not trusted.") with
      { HeaderJson = headerJson, KeyId = header.Kid };

    if (signature.Length != SignatureLength
        || !key.Verify(Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]), signature))
      return CompactJwsResult.Fail("policy_signature_invalid", "The signature does not verify.") with
      { HeaderJson = headerJson, KeyId = header.Kid };

    return new CompactJwsResult(payload, null, null) { IsSigned = true, KeyId = header.Kid, HeaderJson = headerJson };
  }

  /// <summary>
  /// Whether <paramref name="exception"/> comes from decoding untrusted input (base64url, UTF-8,
  /// JSON or a contract of the Json documents), so a caller can report it instead of failing.
  /// </summary>
  public static bool IsDecodingFailure (Exception exception) =>
      exception is JsonException or FormatException or ArgumentException;

  /// <summary>Whether every character is of the base64url alphabet, without padding; the empty segment is.</summary>
  public static bool IsBase64Url (string? segment) =>
      segment is not null
      && segment.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
