using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// Reads a deployment package: opens the envelope, verifies the signed token inside it and
/// parses its claims into a <see cref="DeploymentContent"/>.
/// </summary>
public static class DeploymentPackage
{
    public static DeploymentReadResult Read(
        string package,
        IReadOnlyList<DeploymentPrivateKey> privateKeys,
        IReadOnlyList<PolicyTrustKey> trustedKeys,
        bool signatureRequired,
        bool allowUnsigned,
        DateTimeOffset now) =>
        throw new NotImplementedException();

    public static DeploymentReadResult ParseClaims(ReadOnlySpan<byte> claims, DateTimeOffset now) =>
        throw new NotImplementedException();

    public static bool IsPeerKeyAsPrivateKey(TunnelKey privateKey, TunnelKey peerPublicKey) =>
        throw new NotImplementedException();
}
