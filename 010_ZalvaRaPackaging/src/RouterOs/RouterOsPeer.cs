using System;
using System.Net;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>
    /// One remote peer of a RouterOS script: the peer's identity, its public key, the
    /// optional pre-shared key and the peer's inner address.
    /// </summary>
    public sealed class RouterOsPeer
    {
        /// <summary>
        /// Only the pre-shared key may be null; a null device name, public key or address throws.
        /// </summary>
        public RouterOsPeer(string deviceName, string publicKey, string? presharedKey, IPAddress address)
        {
            DeviceName = deviceName ?? throw new ArgumentNullException(nameof(deviceName));
            PublicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
            PresharedKey = presharedKey;
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        public string DeviceName { get; }

        public string PublicKey { get; }

        public string? PresharedKey { get; }

        public IPAddress Address { get; }

        /// <summary>
        /// Only the device name is returned, so the keys stay out of any printed peer.
        /// </summary>
        public override string ToString() => DeviceName;
    }
}
