using System.Diagnostics.CodeAnalysis;
using System.Text;
using Torrotia.Licences.Contrats;

namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// The enrollment code: five groups of five characters from the thirty-two character alphabet,
/// checked by the product key library under the enrollment product identifier. The normalized
/// characters are the material the envelope's content key and the enrollment proofs derive from.
/// </summary>
/// <remarks>
/// Equality, and <see cref="ToKeyMaterial"/>, are on the normalized form: two spellings of the
/// same code are the same code. <see cref="ToString"/> never shows the code's characters.
/// </remarks>
public sealed class EnrollmentCode : IEquatable<EnrollmentCode>
{
  /// <summary>The edition the configurator's own enrollment is sealed under.</summary>
  public const string EditionSuffix = ".Configurator";

  /// <summary>
  /// Differs from the installation key's identifier, so a valid installation key does not check as
  /// an enrollment code.
  /// </summary>
  private const int ProductIdentifier = 4;

  private readonly string _normalized;

  private EnrollmentCode(string normalized) => _normalized = normalized;

  /// <summary>
  /// Tells whether <paramref name="input"/> is a possibly complete enrollment code, and if not
  /// why; see <see cref="InstallKey.Inspect"/> for the word each status maps to.
  /// </summary>
  public static InstallKeyInputStatus Inspect(string? input)
  {
    // The library's verdict comes first; the character-level walk runs only when it neither
    // matches nor flags the wrong product.
    var status = ProductKey.Check(input, ProductIdentifier);
    if (status == ProductKeyStatus.Matches)
    {
      return InstallKeyInputStatus.Valid;
    }
    if (status == ProductKeyStatus.WrongKeyOrProduct)
    {
      return InstallKeyInputStatus.WrongKeyOrProduct;
    }
    // Null is inspected as empty text, so it reports Empty rather than throwing.
    return InstallKey.InspectFormat(input ?? string.Empty);
  }

  public static bool TryParse(string? input, [NotNullWhen(true)] out EnrollmentCode? code)
  {
    // Only a matching code is normalized and kept, so every instance holds a checked, canonical
    // spelling.
    code = ProductKey.Check(input, ProductIdentifier) == ProductKeyStatus.Matches
      ? new EnrollmentCode(ProductKey.Normalize(input))
      : null;
    return code is not null;
  }

  /// <summary>
  /// The edition a package's enrollment is sealed under: its package identifier suffixed with
  /// <see cref="EditionSuffix"/>.
  /// </summary>
  public static string Edition(string packageId)
  {
    // Rejected before suffixing, since a blank identifier plus the suffix would still pass the
    // edition check.
    ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
    var edition = packageId + EditionSuffix;
    // The suffix adds 13 characters, so a package identifier over 115 characters gives an edition
    // over 128 and is refused.
    if (!InstallKeyDerivation.IsEdition(edition))
    {
      throw new ArgumentException(
        $"The package identifier must give an edition of at most {InstallKeyDerivation.MaxEditionLength} ASCII letters, digits, '.', '-' or '_'.",
        nameof(packageId));
    }
    return edition;
  }

  /// <summary>The ASCII of the normalized characters: the same code gives the same material whatever spelling it was entered in.</summary>
  public byte[] ToKeyMaterial() => Encoding.ASCII.GetBytes(_normalized);

  /// <summary>A stand-in: nothing in the record names the code's characters.</summary>
  public override string ToString() => "*****-*****-*****-*****-*****";

  /// <summary>
  /// Ordinal on the normalized form, so two spellings that normalize alike are equal.
  /// </summary>
  public bool Equals(EnrollmentCode? other) =>
    other is not null && string.Equals(_normalized, other._normalized, StringComparison.Ordinal);

  public override bool Equals(object? obj) => Equals(obj as EnrollmentCode);

  /// <summary>
  /// Matches Equals: hashes the same normalized text with the same comparison.
  /// </summary>
  public override int GetHashCode() => _normalized.GetHashCode(StringComparison.Ordinal);
}
