namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// What went wrong while reducing text to a canonical value. A code rather than
/// prose, so that the caller has one fixed list to map onto its own vocabulary
/// and that no wording of a message is ever parsed.
/// </summary>
public enum CanonicalJsonError
{
    /// <summary>
    /// Zero is the default value, so an unset field means no error.
    /// </summary>
    None = 0,

    // A number with a fractional part or an exponent.
    UnsupportedNumber = 1,

    // Outside the supported integer range.
    IntegerOutOfRange = 2,

    // A key holding characters outside ASCII.
    NonAsciiKey = 3,

    // The same key twice in one object.
    DuplicateKey = 4,

    // A string that is not valid text.
    InvalidString = 5,

    // A hole in a slot, which is not null.
    UndefinedValue = 6,

    // The depth bound has been passed.
    TooDeep = 7,
}
