namespace ZalvaRa.Packaging.Api;

/// <summary>Why a directory search query cannot be sent.</summary>
public enum DirectoryQueryProblem
{
    /// <summary>
    /// None means the query may be sent; each other member names one rule it breaks.
    /// </summary>
    None,
    TooShort,
    TooLong,
    Character,
    TooManyWords
}
