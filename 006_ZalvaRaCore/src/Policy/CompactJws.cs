using System.Security.Cryptography;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The <c>ES256</c> compact JWS (RFC 7515) that carries every signed document of the product:
/// header, payload and signature, each in base64url.
/// </summary>
public static class CompactJws
{
  public static string Sign (string type, byte[] payload, ECDsa key) =>
      throw new NotImplementedException();

  public static CompactJwsResult Verify (
      string? token,
      string type,
      IReadOnlyList<PolicyTrustKey> trustedKeys,
      bool allowUnsigned,
      int maxLength) =>
      throw new NotImplementedException();

  public static bool IsDecodingFailure (Exception exception) =>
      throw new NotImplementedException();

  public static bool IsBase64Url (string? segment) =>
      throw new NotImplementedException();
}
