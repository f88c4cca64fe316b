/*
 * Holds the product numbers for install keys and enrollment codes, the states of a typed install
 * key, and the string error codes for install key and enrollment failures.
 */
namespace ZalvaRa.Core.InstallKeys;

internal static class InstallKeyProduct
{
    /// <summary>
    /// Both numbers lie within ProductKey's range of 1 to 32767. The number is XORed into the check
    /// symbols, so one body gets different check symbols under 1 and under 4.
    /// </summary>
    public const int Number = 1;
}

internal static class EnrollmentCodeProduct
{
    public const int Number = 4;
}

public enum InstallKeyInputStatus
{
    Empty,
    Incomplete,
    InvalidCharacter,
    TooLong,
    WrongKeyOrProduct,
    Valid,
}

public static class InstallKeyErrors
{
    public const string EnvelopeInvalid = "install_key_envelope_invalid";
    public const string UnexpectedType = "install_key_unexpected_type";
    public const string KeyIncorrect = "install_key_incorrect";
    public const string ContentInvalid = "install_key_content_invalid";
}

public static class EnrollmentErrors
{
    public const string EnvelopeInvalid = "enrollment_envelope_invalid";
    public const string UnexpectedType = "enrollment_unexpected_type";
    public const string KeyIncorrect = "enrollment_key_incorrect";
    public const string ContentInvalid = "enrollment_content_invalid";
    public const string VersionUnsupported = "enrollment_version_unsupported";
}
