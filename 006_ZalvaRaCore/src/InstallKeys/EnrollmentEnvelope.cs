using System.Buffers.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// The enrollment envelope: compact JSON Web Encryption, dir with A256GCM. The policy documents
/// are signed (JWS); the configurator content is encrypted, because it is decrypted on the
/// user's machine. The content key is derived from the enrollment code, so opening the envelope
/// proves the code: there is no separate key in the envelope.
/// </summary>
/// <remarks>
/// Hardening: the protected header segment must be exactly the fixed encoded header, which fixes
/// <c>alg</c>, <c>enc</c>, <c>cty</c> and <c>typ</c> (the deprecated <c>JWT</c> type is not
/// accepted); the segments are checked for length; the tag is verified by AES-GCM; and the
/// decrypted JSON is parsed with duplicate-member rejection. Any failure gives a reason code and
/// a detail.
/// </remarks>
public static class EnrollmentEnvelope
{
  /// <summary>The envelope's <c>typ</c>: this document type, and no other (the deprecated <c>JWT</c> type is refused).</summary>
  public const string Type = "zalvara-enrollment+jwe";

  /// <summary>The envelope's content type, of a JSON Web Encryption header.</summary>
  public const string ContentType = "json";

  /// <summary>The lowest content document version this client reads.</summary>
  public const int MinVersion = 1;

  /// <summary>The highest content document version this client reads.</summary>
  public const int MaxVersion = 2;

  /// <summary>The most a decrypted configurator content document may hold.</summary>
  public const int MaxContentLength = 64 * 1024;

  /// <summary>The most a whole envelope string may hold.</summary>
  public const int MaxLength = 128 * 1024;

  /// <summary>
  /// 96-bit IV and 128-bit tag, the sizes A256GCM uses.
  /// </summary>
  private const int IvLength = 12;
  private const int TagLength = 16;

  private static readonly JsonDocumentOptions _jsonOptions = new()
  {
    AllowDuplicateProperties = false,
    AllowTrailingCommas = false,
    CommentHandling = JsonCommentHandling.Disallow,
    MaxDepth = 16,
  };

  /// <summary>The canonical protected header of an enrollment envelope: alg dir, enc A256GCM, cty json, typ zalvara-enrollment+jwe.</summary>
  public static readonly string Header = JoseHeader.Write(
    ("alg", "dir"),
    ("enc", "A256GCM"),
    ("cty", ContentType),
    ("typ", Type));

  /// <summary>The base64url form of <see cref="Header"/>, as a compact JWE's first segment.</summary>
  public static readonly string EncodedHeader = Base64Url.EncodeToString(Encoding.ASCII.GetBytes(Header));

  /// <summary>
  /// Opens an envelope with a code, and returns null when the envelope is genuine and of a
  /// readable version, with its content; otherwise the reason code, and
  /// <paramref name="detail"/> explains the failure.
  /// </summary>
  public static string? TryOpen(string envelope, EnrollmentCode code, string edition, out string? content, out int version, out string detail)
  {
    // The edition is checked here too, so a bad one yields a reason code instead of the exception
    // Salt would throw.
    ArgumentNullException.ThrowIfNull(code);
    content = null;
    version = 0;
    if (!InstallKeyDerivation.IsEdition(edition))
    {
      detail = "The edition identifier is not usable.";
      return "enrollment_envelope_invalid";
    }
    // A fresh array from each derivation, zeroed below whichever way the open ends.
    var contentKey = InstallKeyDerivation.DeriveContentKey(code, edition);
    try
    {
      return TryOpen(envelope, contentKey, out content, out version, out detail);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(contentKey);
    }
  }

  /// <summary>
  /// Seals content with an AES key and an IV.
  /// </summary>
  internal static string Seal(string content, byte[] contentKey, byte[] iv)
  {
    // The empty second segment is the encrypted-key slot, which dir leaves empty.
    var plaintext = Encoding.UTF8.GetBytes(content);
    var ciphertext = new byte[plaintext.Length];
    var tag = new byte[TagLength];
    using (var aes = new AesGcm(contentKey, TagLength))
    {
      // The encoded header bytes are the additional authenticated data, so a changed header fails
      // the tag.
      aes.Encrypt(iv, plaintext, ciphertext, tag, Encoding.ASCII.GetBytes(EncodedHeader));
    }
    return string.Join('.',
      [EncodedHeader, string.Empty, Base64Url.EncodeToString(iv), Base64Url.EncodeToString(ciphertext), Base64Url.EncodeToString(tag)]);
  }

  /// <summary>
  /// Returns null on success; every failure sets detail and returns one of the reason codes.
  /// </summary>
  private static string? TryOpen(string envelope, byte[] contentKey, out string? content, out int version, out string detail)
  {
    content = null;
    version = 0;
    detail = null!;

    // The size cap applies before trimming or splitting, which bounds the work on oversized input.
    if (envelope is null || envelope.Length > MaxLength)
    {
      detail = $"The envelope is empty or larger than {MaxLength} characters.";
      return "enrollment_envelope_invalid";
    }

    // Surrounding whitespace is tolerated; inner whitespace fails the base64url check.
    var segments = envelope.Trim().Split('.');
    if (segments.Length != 5 || segments[1].Length != 0 || segments[0].Length == 0 || segments[2].Length == 0 || segments[3].Length == 0 || segments[4].Length == 0
      || !segments.All(CompactJws.IsBase64Url))
    {
      detail = "The envelope is not a compact JWE (five base64url segments, the second one empty).";
      return "enrollment_envelope_invalid";
    }
    // The fixed header is a constant and the segment arrived as it is: the header is fed back exactly.
    if (!string.Equals(segments[0], EncodedHeader, StringComparison.Ordinal))
    {
      detail = "The protected header must be exactly " + Header + ".";
      return "enrollment_unexpected_type";
    }

    byte[]? plaintextBytes = null;
    try
    {
      // Decoding may throw FormatException, caught below as an invalid envelope.
      var iv = Base64Url.DecodeFromChars(segments[2].AsSpan());
      var ciphertext = Base64Url.DecodeFromChars(segments[3].AsSpan());
      var tag = Base64Url.DecodeFromChars(segments[4].AsSpan());
      // An empty ciphertext is refused, so zero-length content never reaches the JSON parse.
      if (iv.Length != IvLength || tag.Length != TagLength || ciphertext.Length == 0 || ciphertext.Length > MaxContentLength)
      {
        detail = "The envelope has an invalid IV, tag or content length.";
        return "enrollment_envelope_invalid";
      }

      // Same length as the ciphertext, since GCM adds no padding; zeroed in the finally.
      plaintextBytes = new byte[ciphertext.Length];
      using (var aes = new AesGcm(contentKey, TagLength))
      {
        // Must use the same additional data as Seal, or every genuine envelope would fail the tag.
        aes.Decrypt(iv, ciphertext, tag, plaintextBytes, Encoding.ASCII.GetBytes(EncodedHeader));
      }

      // UTF-8 fallback rejects invalid sequences, so the parse sees what the producer wrote.
      var json = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
        .GetString(plaintextBytes);
      // The version check runs only on authenticated, valid UTF-8 content.
      var failure = ReadVersion(json, out version, out detail);
      if (failure is null)
      {
        // Content is handed out only when the version is readable.
        content = json;
      }
      return failure;
    }
    catch (AuthenticationTagMismatchException)
    {
      detail = "The enrollment code does not open this envelope (wrong code, or altered envelope).";
      // Wrong code and tampering look the same, since the tag covers both key and data.
      return "enrollment_key_incorrect";
    }
    catch (DecoderFallbackException)
    {
      detail = "The decrypted content is not UTF-8.";
      return "enrollment_content_invalid";
    }
    catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException)
    {
      // altered ciphertext, a tag of a broken length, unusable IV or segment bytes.
      detail = "The envelope cannot be decrypted: it was altered or is not of this format.";
      return "enrollment_envelope_invalid";
    }
    finally
    {
      if (plaintextBytes is not null)
      {
        // Only the byte buffer is zeroed; the decoded string is handed back as content.
        CryptographicOperations.ZeroMemory(plaintextBytes);
      }
    }
  }

  private static string? ReadVersion(string json, out int version, out string detail)
  {
    version = 0;
    detail = null!;
    try
    {
      using var document = JsonDocument.Parse(json, _jsonOptions);
      // The version must be a JSON number that fits an int; 1.5 or 3e10 fails TryGetInt32.
      if (document.RootElement.ValueKind != JsonValueKind.Object
        || !document.RootElement.TryGetProperty("version", out var versionValue)
        || versionValue.ValueKind != JsonValueKind.Number
        || !versionValue.TryGetInt32(out var number))
      {
        detail = "The decrypted content is not a JSON object with an integer version.";
        return "enrollment_content_invalid";
      }
      // Newer than supported gets its own reason, so the caller can ask for an update instead of
      // reporting corruption.
      if (number > MaxVersion)
      {
        detail = $"The content is of version {number}; this client reads versions {MinVersion} to {MaxVersion}.";
        return "enrollment_version_unsupported";
      }
      // Zero and negative versions are malformed content, not an unsupported one.
      if (number < MinVersion)
      {
        detail = $"The content is of version {number}, which does not exist.";
        return "enrollment_content_invalid";
      }
      version = number;
      return null;
    }
    catch (JsonException)
    {
      detail = "The decrypted content is not valid JSON, or holds a duplicate member.";
      return "enrollment_content_invalid";
    }
  }
}
