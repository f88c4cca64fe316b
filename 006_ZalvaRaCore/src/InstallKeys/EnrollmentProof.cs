using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// Mutual proof, client side: the challenge messages that complete the enrollment handshake, and
/// the fingerprint of the certificate later requests are proven with. The MAC key is derived from
/// the code's content key under its own context, so a server that knows the code recomputes the
/// same proof.
/// </summary>
public static class EnrollmentProof
{
  /// <summary>The claim message's verb: the first request of the handshake.</summary>
  public const string ClaimVerb = "claim";

  /// <summary>The confirm message's verb: the second request of the handshake.</summary>
  public const string ConfirmVerb = "confirm";

  /// <summary>
  /// The length of a certificate fingerprint: 64 lowercase hexadecimal digits, the SHA-256 of
  /// the certificate's DER encoding.
  /// </summary>
  public const int FingerprintLength = 64;

  /// <summary>
  /// SHA-256 of <paramref name="certificateDer"/>, as 64 lowercase hexadecimal digits: the client
  /// certificate fingerprint that every request after enrollment is proven with.
  /// </summary>
  public static string CertificateFingerprint(ReadOnlySpan<byte> certificateDer)
  {
    // An empty certificate would still hash, giving a fingerprint of nothing, so it is refused.
    if (certificateDer.IsEmpty)
    {
      throw new ArgumentException("The certificate is empty.", nameof(certificateDer));
    }
    return Convert.ToHexStringLower(SHA256.HashData(certificateDer));
  }

  /// <summary>Whether <paramref name="value"/> is a certificate fingerprint: 64 lowercase hexadecimal digits.</summary>
  public static bool IsFingerprint(string? value) => IsLowercaseHex(value, FingerprintLength);

  /// <summary>The text the claim proof is computed over: <c>claim|&lt;locator&gt;|&lt;challenge&gt;|&lt;fingerprint&gt;</c>, with 32 lowercase hexadecimal digits of locator, 1 to 256 ASCII letters or digits of challenge, and 64 lowercase hexadecimal digits of fingerprint.</summary>
  public static string ClaimMessage(string locator, string challenge, string fingerprint) =>
    Message(ClaimVerb, locator, challenge, fingerprint);

  /// <summary>The text the confirm proof is computed over, with the same representation as the claim message.</summary>
  public static string ConfirmMessage(string locator, string challenge, string fingerprint) =>
    Message(ConfirmVerb, locator, challenge, fingerprint);

  /// <summary>
  /// The lowercase hexadecimal HMAC-SHA256 of <paramref name="message"/> under the code's proof
  /// key, derived from the same content key that opens the envelope and under a fixed context of
  /// its own, so the server recomputes the same proof for the same code.
  /// </summary>
  public static string Compute(EnrollmentCode code, string edition, string message)
  {
    // Code and edition are checked inside the derivation; message is checked here.
    ArgumentNullException.ThrowIfNull(message);
    var contentKey = InstallKeyDerivation.DeriveContentKey(code, edition);
    // Derived from the content key under a separate context, so a leaked proof key does not open
    // the envelope.
    var proofKey = DeriveProofKey(contentKey);
    try
    {
      // The message is already restricted to ASCII by Message, so its UTF-8 bytes equal its ASCII
      // bytes.
      return Convert.ToHexStringLower(HMACSHA256.HashData(proofKey, Encoding.UTF8.GetBytes(message)));
    }
    finally
    {
      CryptographicOperations.ZeroMemory(contentKey);
      CryptographicOperations.ZeroMemory(proofKey);
    }
  }

  /// <summary>The proof key: the HMAC-SHA256 of its own context string under the content key, so the proof key neither is nor reveals the content key.</summary>
  internal static byte[] DeriveProofKey(byte[] contentKey) =>
    HMACSHA256.HashData(contentKey, Encoding.UTF8.GetBytes("zalvara/proof-key/v1"));

  /// <summary>
  /// All three parts exclude '|', so the joined text splits back into exactly four fields.
  /// </summary>
  private static string Message(string verb, string locator, string challenge, string fingerprint)
  {
    if (!InstallKeyDerivation.IsLocator(locator))
    {
      throw new ArgumentException("The locator must be 32 lowercase hexadecimal digits.", nameof(locator));
    }
    // Length 1 to 256, ASCII letters and digits only; non-ASCII letters are refused.
    if (string.IsNullOrEmpty(challenge) || challenge.Length > 256 || !challenge.All(static character => char.IsAsciiLetterOrDigit(character)))
    {
      throw new ArgumentException("The challenge must be 1 to 256 ASCII letters or digits.", nameof(challenge));
    }
    if (!IsFingerprint(fingerprint))
    {
      throw new ArgumentException("The certificate fingerprint must be 64 lowercase hexadecimal digits.", nameof(fingerprint));
    }
    // Example: "claim|" + 32 hex + "|" + "abc" + "|" + 64 hex gives 6+32+1+3+1+64 = 107
    // characters.
    return verb + "|" + locator + "|" + challenge + "|" + fingerprint;
  }

  /// <summary>
  /// Uppercase hex is refused, so each value has one spelling and the proof text is unambiguous.
  /// </summary>
  private static bool IsLowercaseHex(string? value, int length) =>
    value is not null
    && value.Length == length
    && value.All(static character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');
}
