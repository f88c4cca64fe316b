using ZalvaRa.Core.Crypto;

namespace ZalvaRa.Tests;

// The tunnel configuration the test projects import, shared through a linked
// <Compile Include="../Shared/TestConf.cs" />.
public static class TestConf
{
    /// <summary>A valid .conf with fresh keys.</summary>
    public static string Conf(string address = "10.8.0.2/32")
    {
        using var device = Curve25519KeyGenerator.Generate();
        using var server = Curve25519KeyGenerator.Generate();
        return $"""
            [Interface]
            PrivateKey = {device.PrivateKey.ToBase64String()}
            Address = {address}
            DNS = 10.8.0.1

            [Peer]
            PublicKey = {server.PublicKey.ToBase64String()}
            Endpoint = vpn.example.org:51820
            AllowedIPs = 0.0.0.0/0
            """;
    }
}
