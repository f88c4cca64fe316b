using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// The family's deterministic derivation: the name of the public file that serves a package
/// edition under an installation key. Nothing beyond the key, the edition and the site's address
/// identifies or authenticates anything; keeping the key secret is the access control.
/// </summary>
public static class InstallKeyDerivation
{
  /// <summary>The HKDF salt prefix; the edition identifier follows it.</summary>
  public const string SaltPrefix = "zalvara/install-key/v2|";

  /// <summary>The locator output context of the HKDF.</summary>
  public const string LocatorInfo = "zalvara/install-key/v2/locator";

  /// <summary>The content-key output context; differs from the locator context, so the two outputs are independent.</summary>
  public const string ContentInfo = "zalvara/install-key/v2/content";

  /// <summary>The locator output length in bytes (the file name below).</summary>
  public const int LocatorLength = 16;

  /// <summary>The content key output length in bytes.</summary>
  public const int ContentKeyLength = 32;

  /// <summary>The longest edition identifier; also <see cref="EnrollmentCode.Edition"/>'s cap on a derived edition (package identifier plus its suffix).</summary>
  public const int MaxEditionLength = 128;

  /// <summary>The public path prefix of the configuration files.</summary>
  public const string Folder = "p/";

  /// <summary>The file extension of the configuration files.</summary>
  public const string Extension = ".conf";

  /// <summary>
  /// Whether <paramref name="edition"/> is usable as an edition identifier: 1 to
  /// <see cref="MaxEditionLength"/> characters of ASCII letters, digits, '.', '-' or '_'.
  /// </summary>
  public static bool IsEdition(string? edition) =>
    edition is not null && edition.Length is > 0 and <= MaxEditionLength
    && edition.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

  /// <summary>
  /// The HKDF salt of <paramref name="edition"/>, as ASCII: the fixed prefix followed by the
  /// edition identifier.
  /// </summary>
  public static byte[] Salt(string edition)
  {
    // Throws rather than returning, unlike TryOpen's own edition check.
    if (!IsEdition(edition))
    {
      throw new ArgumentException(
        $"The edition identifier must be 1 to {MaxEditionLength} ASCII letters, digits, '.', '-' or '_'.",
        nameof(edition));
    }
    // Example: edition "Acme.Configurator" gives the 44-byte salt
    // "zalvara/install-key/v2|Acme.Configurator".
    return Encoding.ASCII.GetBytes(SaltPrefix + edition);
  }

  /// <summary>The 32 lowercase hexadecimal digits of the file name's content for <paramref name="edition"/>: the locator, never decrypted key material.</summary>
  public static string DeriveLocator(InstallKey key, string edition) =>
    Convert.ToHexStringLower(Derive(key, edition, LocatorInfo, LocatorLength));

  /// <summary>The 32 bytes an edition's document is encrypted with; never itself written in the file name nor put on the web.</summary>
  public static byte[] DeriveContentKey(InstallKey key, string edition) =>
    Derive(key, edition, ContentInfo, ContentKeyLength);

  /// <summary>Whether <paramref name="value"/> is a file locator: 32 lowercase hexadecimal digits.</summary>
  public static bool IsLocator(string? value) =>
    value is not null && value.Length == LocatorLength * 2
    && value.All(static character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');

  /// <summary>The file name of <paramref name="edition"/> under <paramref name="key"/>: the edition's locator followed by <see cref="Extension"/>.</summary>
  public static string FileName(InstallKey key, string edition) => DeriveLocator(key, edition) + Extension;

  /// <summary>
  /// The HTTPS address of the file for <paramref name="edition"/> under <paramref name="key"/>,
  /// off the site's configuration address (<see cref="Folder"/> below it).
  /// </summary>
  public static Uri Address(Uri baseAddress, InstallKey key, string edition)
  {
    // Checked before deriving, so key material is not derived for an address that would be
    // refused.
    ArgumentNullException.ThrowIfNull(baseAddress);
    if (!IsBaseAddress(baseAddress))
    {
      throw new ArgumentException("The base address must be an absolute https:// address ending with a slash, without query nor fragment.", nameof(baseAddress));
    }
    // The relative part resolves under the base path only because the base ends with a slash;
    // without it the last segment would be replaced.
    return new Uri(baseAddress, Folder + FileName(key, edition));
  }

  /// <summary>Whether a site configuration base address is usable: an absolute https: address of a host, ending with a slash, without user-info, query nor fragment.</summary>
  public static bool IsBaseAddress(Uri? baseAddress) =>
    baseAddress is not null
    && baseAddress.IsAbsoluteUri
    && string.Equals(baseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
    && baseAddress.Host.Length > 0
    && baseAddress.UserInfo.Length == 0
    && baseAddress.Query.Length == 0
    && baseAddress.Fragment.Length == 0
    && baseAddress.AbsolutePath.EndsWith('/');

  /// <summary>The locator of <paramref name="edition"/> under an enrollment code's characters.</summary>
  public static string DeriveLocator(EnrollmentCode code, string edition)
  {
    ArgumentNullException.ThrowIfNull(code);
    // ToKeyMaterial returns a fresh array, which Derive zeroes.
    return Convert.ToHexStringLower(Derive(code.ToKeyMaterial(), edition, LocatorInfo, LocatorLength));
  }

  /// <summary>The content key of <paramref name="edition"/> under an enrollment code's characters.</summary>
  public static byte[] DeriveContentKey(EnrollmentCode code, string edition)
  {
    ArgumentNullException.ThrowIfNull(code);
    return Derive(code.ToKeyMaterial(), edition, ContentInfo, ContentKeyLength);
  }

  private static byte[] Derive(InstallKey key, string edition, string info, int length)
  {
    ArgumentNullException.ThrowIfNull(key);
    // Material is a fresh copy from the key each call, so zeroing it leaves the key usable.
    return Derive(key.ToKeyMaterial(), edition, info, length);
  }

  /// <summary>The derivations above share these key characters, salt and outputs; the material is zeroed after the call.</summary>
  private static byte[] Derive(byte[] material, string edition, string info, int length)
  {
    // Salt throws on a bad edition before HKDF runs; the finally still zeroes the material.
    try
    {
      // Same key material and salt with a different info string gives independent outputs, so the
      // locator reveals nothing of the content key.
      return HKDF.DeriveKey(HashAlgorithmName.SHA256, material, length, Salt(edition),
        Encoding.ASCII.GetBytes(info));
    }
    finally
    {
      // The key characters are gone once the output left: no caller retains them beyond here.
      CryptographicOperations.ZeroMemory(material);
    }
  }
}
