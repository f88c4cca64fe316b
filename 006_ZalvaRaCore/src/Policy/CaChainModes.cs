namespace ZalvaRa.Core.Policy;

/// <summary>
/// How the installer treats the policy's additional root certificates.
/// </summary>
public static class CaChainModes
{
    /// <summary>The installer offers to import them.</summary>
    public const string Offer = "offer";

    /// <summary>The installer imports them.</summary>
    public const string Force = "force";

    /// <summary>Every mode, compared as exact strings.</summary>
    public static IReadOnlyList<string> All { get; } = [Offer, Force];
}
