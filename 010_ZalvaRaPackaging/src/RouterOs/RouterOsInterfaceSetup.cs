using System.Net;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>The values that describe a project's interface on a RouterOS device.</summary>
    public sealed class RouterOsInterfaceSetup
    {
        /// <summary>
        /// The MTU limits are constants; this type does not hold Mtu to MinMtu and MaxMtu itself.
        /// </summary>
        public const int DefaultMtu = 1420;

        public const int MinMtu = 1280;

        public const int MaxMtu = 9000;

        /// <summary>The router's own address on this network, reused for the project interface.</summary>
        public required IPAddress RouterAddress { get; init; }

        /// <summary>
        /// The private key to set on the interface, as text. Leave it blank to omit the property.
        /// </summary>
        public string? PrivateKey { get; init; }

        /// <summary>
        /// When Mtu is not given it stays at DefaultMtu, 1420.
        /// </summary>
        public int Mtu { get; init; } = DefaultMtu;

        /// <summary>
        /// The port through which the peer reaches the device, or <see langword="null"/> when
        /// there is none.
        /// </summary>
        public int? FallbackPort { get; init; }

        /// <summary>
        /// The RouterOS interface list the project interface joins.
        /// </summary>
        public string InterfaceList { get; init; } = "LAN";

        /// <summary>
        /// Only the type name is returned, so printing a setup never shows PrivateKey.
        /// </summary>
        public override string ToString() => nameof(RouterOsInterfaceSetup);
    }
}
