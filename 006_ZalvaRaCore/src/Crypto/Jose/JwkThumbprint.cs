using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// RFC 7638 thumbprints, which JSON token stores address a key by.
/// </summary>
public static class JwkThumbprint
{
    /// <summary>
    /// The P-256 key's RFC 7638 thumbprint, base64url without padding.
    /// </summary>
    public static string Of(ECParameters parameters)
    {
        // Required members only, in lexicographic order and with no
        // whitespace; that is the whole RFC 7638 canonical form.
        string required = "{\"crv\":\"P-256\",\"kty\":\"EC\"," +
                          "\"x\":\"" + Base64Url.EncodeToString(parameters.Q.X!) + "\"," +
                          "\"y\":\"" + Base64Url.EncodeToString(parameters.Q.Y!) + "\"}";
        // The digest of the canonical UTF-8 text; any change to member order, spacing or the curve
        // name changes every key id.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(required)));
    }

    /// <summary>
    /// Only the public point is exported, so a key without private parameters also works; the key
    /// is assumed to be P-256, since the curve name is fixed.
    /// </summary>
    public static string Of(ECAlgorithm key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Of(key.ExportParameters(includePrivateParameters: false));
    }
}
