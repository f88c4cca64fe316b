namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Reads the product information of an MSI. The seam keeps the policy thin over the MSI
/// native interface, so tests can supply packages with handcrafted tables.
/// </summary>
public interface IMsiInspector
{
    /// <summary>
    /// Returns the product information of the package.
    /// Throws when the product table cannot be read or its version does not parse.
    /// </summary>
    MsiPackageInfo Read(string path);
}

/// <summary>
/// Why installation was refused: verification failure names only the stage that refused, never
/// a peer-selected path, certificate subject, or native error number.
/// </summary>
/// <remarks>
/// The same values appear in the refusal sent to the client, so they stay nouns about the
/// package and its identity.
/// </remarks>
public enum PackageRejection
{
    /// <summary>The package verified.</summary>
    None,

    /// <summary>The staged file's length is not the length advertised by the manifest.</summary>
    SizeMismatch,

    /// <summary>The staged file does not hash to the advertised SHA-256.</summary>
    DigestMismatch,

    /// <summary>The file carries no valid signature from the expected publisher.</summary>
    SignatureRefused,

    /// <summary>The file is not an installer package at all.</summary>
    NotAPackage,

    /// <summary>The package names a different product, and is never offered to this install.</summary>
    ForeignProduct,

    /// <summary>The package names a different version than the manifest promised.</summary>
    VersionMismatch,
}
