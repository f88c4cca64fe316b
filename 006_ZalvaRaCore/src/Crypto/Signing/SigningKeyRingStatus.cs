using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// Why a table of the server's command signing keys was refused.
/// </summary>
public enum SigningKeyRingRejection
{
    /// <summary>
    /// The default value means the key table was accepted.
    /// </summary>
    None,
    MalformedKeys,
    TooManyKeys,
}

/// <summary>
/// Whether the device still trusts its signing keys, or must be activated again.
/// </summary>
public enum SigningKeyRingStatus
{
    /// <summary>
    /// First member, so the default value is the trusted state.
    /// </summary>
    Trusted,
    ReactivationRequired,
}
