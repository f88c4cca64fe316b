using System.Diagnostics.CodeAnalysis;
using System.Text;
using Torrotia.Licences.Contrats;

namespace ZalvaRa.Core.InstallKeys;

/// <summary>
/// An installation key: five groups of five casing-insensitive characters from the disambiguated
/// alphabet, checked by the product key library under the installation product identifier.
/// <see cref="InstallKeyDerivation"/> derives the file location and content key from it.
/// </summary>
public sealed class InstallKey : IEquatable<InstallKey>
{
  /// <summary>
  /// Distinct from the enrollment identifier, keeping the two key kinds from standing in for each
  /// other.
  /// </summary>
  private const int ProductIdentifier = 1;

  private readonly string _normalized;

  private InstallKey(string normalized) => _normalized = normalized;

  /// <summary>
  /// Tells whether <paramref name="input"/> is a possibly complete installation key, and if not
  /// why. Never logs nor keeps the input: callers may pass key material.
  /// </summary>
  public static InstallKeyInputStatus Inspect(string? input)
  {
    var status = ProductKey.Check(input, ProductIdentifier);
    if (status == ProductKeyStatus.Matches)
    {
      return InstallKeyInputStatus.Valid;
    }
    if (status == ProductKeyStatus.WrongKeyOrProduct)
    {
      return InstallKeyInputStatus.WrongKeyOrProduct;
    }
    // Null is inspected as empty text, giving Empty.
    return InspectFormat(input ?? string.Empty);
  }

  public static bool TryParse(string? input, [NotNullWhen(true)] out InstallKey? key)
  {
    // Only matching input is normalized and stored.
    key = ProductKey.Check(input, ProductIdentifier) == ProductKeyStatus.Matches
      ? new InstallKey(ProductKey.Normalize(input))
      : null;
    return key is not null;
  }

  /// <summary>A key with a random payload.</summary>
  public static InstallKey Generate() => new(ProductKey.Generate(ProductIdentifier));

  /// <summary>The key in its canonical five-by-five spelling, with separators.</summary>
  public string ToCanonicalString() => ProductKey.Format(_normalized);

  /// <summary>The ASCII of the normalized characters: the same key gives the same material whatever spelling it was entered in.</summary>
  public byte[] ToKeyMaterial() => Encoding.ASCII.GetBytes(_normalized);

  /// <summary>A stand-in: nothing in the record names the key's characters.</summary>
  public override string ToString() => "*****-*****-*****-*****-*****";

  public bool Equals(InstallKey? other) =>
    other is not null && string.Equals(_normalized, other._normalized, StringComparison.Ordinal);

  public override bool Equals(object? obj) => Equals(obj as InstallKey);

  public override int GetHashCode() => _normalized.GetHashCode(StringComparison.Ordinal);

  /// <summary>
  /// The incremental statuses of a key still being typed: separators are skipped, any other
  /// character outside the alphabet is invalid, and the count of characters tells empty,
  /// incomplete or too long.
  /// </summary>
  internal static InstallKeyInputStatus InspectFormat(string input)
  {
    var characters = 0;
    foreach (var character in input)
    {
      // Tabs, spaces, dashes and brackets are skipped, so pasted or grouped keys count only their
      // characters.
      if (character is '\t' or ' ' or '-' or '[' or ']')
      {
        continue;
      }
      // Only ASCII lowercase is folded; other letters fail the alphabet test.
      var canonical = character is >= 'a' and <= 'z' ? (char)(character - 'a' + 'A') : character;
      // The alphabet leaves out I, O, 0 and 1, so those characters are reported invalid.
      if (!"ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Contains(canonical, StringComparison.Ordinal))
      {
        return InstallKeyInputStatus.InvalidCharacter;
      }
      characters++;
    }
    // Up to 25 characters is Incomplete even at exactly 25, since a valid key already returned
    // Valid from the library.
    return characters switch
    {
      0 => InstallKeyInputStatus.Empty,
      <= 25 => InstallKeyInputStatus.Incomplete,
      _ => InstallKeyInputStatus.TooLong,
    };
  }
}
