namespace ZalvaRa.Core.Deployment;

/// <summary>The opening half of the envelope: the inverse of <see cref="Seal(string, DeploymentPublicKey, string?)"/>.</summary>
public static partial class DeploymentEnvelope
{
    public static string? TryOpen(
        string package,
        IReadOnlyList<DeploymentPrivateKey> keys,
        out string? innerToken,
        out string? installOptionsToken,
        out string? detail) =>
        throw new NotImplementedException();
}
