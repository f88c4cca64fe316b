namespace ZalvaRa.Core.Updates;

/// <summary>
/// Why a manifest was turned away.
/// </summary>
public enum UpdateManifestRejection
{
    /// <summary>
    /// The default value means the manifest was accepted.
    /// </summary>
    None,

    Malformed,

    UnknownMember,

    UnknownKey,

    InvalidSignature,

    WrongPlatform,

    WrongArchitecture,

    WrongChannel,

    InvalidVersion,

    InvalidUrl,

    HostNotAllowed,

    InvalidDigest,

    InvalidSize,

    InvalidDate,

    InvalidLifetime,

    NotYetValid,

    Expired,

    /// <summary>
    /// Refused because the manifest is older than one already accepted.
    /// </summary>
    RolledBack,

    // A package not newer than what this machine runs.
    NotNewer,
}
