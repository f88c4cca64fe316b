/*
 * Pairs a tunnel id with its display name.
 */
namespace ZalvaRa.Service.Tunnels;

public sealed record PackageTunnelOrigin(string Id, string DisplayName)
{
    /// <summary>
    /// Masks the output and leaves the display name out.
    /// </summary>
    public override string ToString() => Id + " ****";
}
