using System.Security.Cryptography;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Packaging.Signing;

/// <summary>The signing key in the forms each pipeline expects to receive it.</summary>
public sealed record SigningKeyDetails(string KeyId, string PublicKey)
{
    /// <summary>The fingerprint and the subject-public-key information (SPKI) of the key's public half.</summary>
    public static SigningKeyDetails Of(ECDsa key)
    {
        // A null key is refused here, before any export is attempted on it.
        ArgumentNullException.ThrowIfNull(key);
        // The public key is the DER-encoded SubjectPublicKeyInfo in Base64, so the installer
        // property and the build variable carry the same text.
        return new(PolicyTrustKey.KeyIdOf(key), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The same, in the form the installer receives it: a Windows Installer public property.</summary>
    public string InstallerProperty => $"POLICY_PUBLIC_KEY=\"{PublicKey}\"";

    /// <summary>
    /// The same, in the form a build pipeline receives it: a variable of the build environment.
    /// </summary>
    public string BuildVariable => $"ZALVARA_POLICY_PUBLIC_KEY={PublicKey}";
}
