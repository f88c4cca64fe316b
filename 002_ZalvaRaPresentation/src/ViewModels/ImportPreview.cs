namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Summarizes an imported profile for preview.
/// </summary>
/// <param name="PublicKey">Local public key.</param>
/// <param name="Addresses">Interface addresses.</param>
/// <param name="DnsServers">DNS servers.</param>
/// <param name="SearchDomains">DNS search domains.</param>
/// <param name="Mtu">MTU.</param>
/// <param name="ServerPublicKey">Server public key.</param>
/// <param name="PresharedKey">Preshared key state.</param>
/// <param name="Endpoint">Peer endpoint.</param>
/// <param name="AllowedIps">Allowed IP routes.</param>
/// <param name="Keepalive">Persistent keepalive.</param>
/// <param name="ServerCount">Number of peers.</param>
public sealed record ImportPreview(string PublicKey, string Addresses, string DnsServers, string SearchDomains,
    string Mtu, string ServerPublicKey, string PresharedKey, string Endpoint, string AllowedIps, string Keepalive,
    int ServerCount);
