using ZalvaRa.Packaging.Projects;
using ZalvaRa.Packaging.RouterOs;

namespace ZalvaRa.Packaging.Services
{
    /// <summary>
    /// A tunnel's script, together with the tunnel it belongs to.
    /// </summary>
    public sealed record TunnelScript(ProjectTunnel Tunnel, RouterOsScript Script)
    {
        /// <summary>
        /// Only the tunnel's id and the command count are shown, so printing a record never writes
        /// out the script or any key it holds.
        /// </summary>
        public override string ToString() =>
            $"TunnelScript {{ Tunnel = {Tunnel.Id}, Commands = {Script.Commands.Count} }}";
    }
}
