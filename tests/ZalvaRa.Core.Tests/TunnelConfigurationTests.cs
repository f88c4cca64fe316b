/*
 * Tests the round trip of tunnel configuration text. ConfParser turns the sectioned text into a
 * disposable TunnelConfiguration, with errors and warnings that carry a line number.
 * TunnelConfigurationValidator then checks the parsed values against its rules, and ConfWriter
 * writes them back as UTF-8 bytes. LocalizedMessages renders the issue codes in the current UI
 * culture. Most tests start from one valid template and only swap its interface lines.
 */
using System.Globalization;
using System.Text;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Resources;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Tests;

public sealed class TunnelConfigurationTests
{
    /// <summary>
    /// Generated once for the class so the template always holds a well-formed key; its base64 text
    /// is embedded straight into the configuration.
    /// </summary>
    private static readonly string PrivateKey = Curve25519KeyGenerator.Generate().PrivateKey.ToBase64String();

    /// <summary>
    /// Only the public half of a second generated pair is used, as the peer's key.
    /// </summary>
    private static readonly string PeerKey = Curve25519KeyGenerator.Generate().PublicKey.ToBase64String();

    private static string Conf(string interfaceLines = "Address = 10.0.0.2/32, fd00::2/128") => $"""
        [Interface]
        # DisplayName = Bureau #2 de Montréal
        PrivateKey = {PrivateKey}
        {interfaceLines}
        DNS = 10.0.0.1, corp.example
        MTU = 1420

        [Peer]
        PublicKey = {PeerKey}
        AllowedIPs = 10.0.0.0/24
        AllowedIPs = 0.0.0.0/0 # everything else
        Endpoint = vpn.example.com:51820
        # FallbackPort = 443
        PersistentKeepalive = 25
        """;

    [Fact]
    public void ConfIsParsedValidatedAndWrittenBack()
    {
        // The first argument is the tunnel's name; only the text's content is under test here.
        var parsed = ConfParser.Parse("office", Conf());

        Assert.True(parsed.Succeeded);
        // The parsed configuration is disposable, so each configuration the test gets back is
        // disposed at the end of its scope.
        using var configuration = parsed.Configuration;
        Assert.Equal("Bureau #2 de Montréal", configuration.DisplayName);
        // Both address families on one line are split at the comma and kept in order.
        Assert.Equal(["10.0.0.2/32", "fd00::2/128"], configuration.Interface.Addresses);
        // The DNS line is split by kind: the IP address lands in DnsServers and the host name in
        // DnsSearchDomains.
        Assert.Equal(["10.0.0.1"], configuration.Interface.DnsServers);
        Assert.Equal(["corp.example"], configuration.Interface.DnsSearchDomains);
        var peer = Assert.Single(configuration.Peers);
        // A repeated AllowedIPs key adds to the list instead of counting as a duplicate, and the
        // trailing comment is not part of the value.
        Assert.Equal(["10.0.0.0/24", "0.0.0.0/0"], peer.AllowedIps);
        Assert.Equal(443, peer.FallbackPort);
        Assert.True(new TunnelConfigurationValidator().Validate(configuration).IsValid);

        // The test does not compare the written text with the input. It requires that writing,
        // parsing and writing again give the same bytes, so the writer's output is stable.
        var written = ConfWriter.WriteUtf8(configuration);
        using var again = ConfParser.Parse("office", Encoding.UTF8.GetString(written)).Configuration;
        Assert.NotNull(again);
        Assert.Equal(written, ConfWriter.WriteUtf8(again));
        // The private key survives the written form and is compared directly.
        Assert.Equal(configuration.Interface.PrivateKey, again.Interface.PrivateKey);
    }

    [Fact]
    public void ConfWithoutAddressIsRefusedWithItsKey()
    {
        // Conf("MTU = 9000") replaces the Address line, leaving no address. The Replace then
        // removes the template's own MTU line so only one MTU key remains, avoiding
        // Conf_KeyDuplicate. That match expects the raw literal's lines to end in a bare \n.
        using var configuration = ConfParser.Parse("office", Conf("MTU = 9000").Replace("MTU = 1420\n", "", StringComparison.Ordinal)).Configuration;
        Assert.NotNull(configuration);

        // Parsing succeeds here. The missing address and the MTU bound are reported by the
        // validator, not by the parser.
        var errors = new TunnelConfigurationValidator().Validate(configuration).Errors;

        Assert.Contains(errors, error => error.ErrorCode == "Tunnel_AddressRequired");
        // Exactly one MTU error is expected, and its message carries the bounds: 9000 lies above
        // 1420.
        var mtu = Assert.Single(errors, error => error.ErrorCode == "Tunnel_MtuOutOfRange");
        Assert.Equal("The MTU must be between 1280 and 1420.", mtu.ErrorMessage);
    }

    [Theory]
    [InlineData("[Interface]\nPrivateKey = not-a-key\nAddress = 10.0.0.2/32", "Tunnel_KeyInvalid", 2)]
    [InlineData("[Interface]\nAddress = 10.0.0.2/32\n[Peers]", "Conf_SectionUnknown", 3)]
    [InlineData("Address = 10.0.0.2/32\n[Interface]", "Conf_KeyOutsideSection", 1)]
    [InlineData("[Interface]\nMTU = 1420\nMTU = 1280", "Conf_KeyDuplicate", 3)]
    [InlineData("[Interface]\nMTU = big", "Conf_NumberInvalid", 2)]
    [InlineData("[Interface]\nAddress 10.0.0.2/32", "Conf_LineInvalid", 2)]
    [InlineData("[Peer]\nAllowedIPs = 0.0.0.0/0", "Conf_InterfaceMissing", 0)]
    public void MalformedConfIsRefusedAtItsLine(string text, string code, int line)
    {
        var parsed = ConfParser.Parse("office", text);

        Assert.False(parsed.Succeeded);
        Assert.Null(parsed.Configuration);
        // ConfIssue is compared by value. The key is taken from the first error, so each row fixes
        // only the line and the code.
        Assert.Contains(new ConfIssue(line, code, parsed.Errors[0].Key), parsed.Errors);
    }

    [Fact]
    public void UnsupportedKeyIsDroppedWithAWarning()
    {
        var parsed = ConfParser.Parse("office", Conf("Address = 10.0.0.2/32\nPostUp = calc.exe"));

        Assert.True(parsed.Succeeded);
        // Disposed by hand because no using declaration holds it.
        parsed.Configuration.Dispose();
        // The unsupported key is reported as exactly one warning and is not carried into the
        // configuration.
        Assert.Equal([new ConfIssue(5, "Conf_KeyIgnored", "PostUp")], parsed.Warnings);
    }

    [Fact]
    public void ValueThatWouldAddALineIsNotWritten()
    {
        // Built directly rather than parsed, so the endpoint can hold a newline followed by a
        // section header.
        using var configuration = new TunnelConfiguration
        {
            Name = "office",
            Interface = new InterfaceSection(),
            Peers = [new PeerSection { Endpoint = "vpn.example.com:51820\n[Peer]" }],
        };

        // Writing that value verbatim would add a [Peer] line, so the writer throws instead of
        // producing text.
        Assert.Throws<ArgumentException>(() => ConfWriter.WriteUtf8(configuration));
    }

    [Fact]
    public void IssueTextFollowsTheUserLanguage()
    {
        // The UI culture is saved here and restored in the finally block, so the French culture
        // set below does not leak into other tests.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("fr-CA");

            // The messages are nested: the ignored-key message is formatted with the key name
            // first, then wrapped by the line format with line number 3.
            Assert.Equal("Ligne 3 : La clé PostUp n’est pas prise en charge et a été ignorée.",
                LocalizedMessages.Format("Conf_LineFormat", 3, LocalizedMessages.Format("Conf_KeyIgnored", "PostUp")));
            // A service-side issue carries its code and key only, never the rule's bounds.
            Assert.Equal("Le MTU doit être compris entre 1280 et 1420.", LocalizedMessages.Format("Tunnel_MtuOutOfRange", ""));
        }
        finally
        {
            // Restores the culture even when an assertion fails.
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
