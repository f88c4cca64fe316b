/*
 * Checks two device-side readers: DeviceToken.TryParse accepts only certain characters, and
 * DeviceWelcome.Read keeps the valid parts of a welcome JSON and drops the rest.
 */
using System.Text.Json;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Tests;

public sealed class DeviceValuesTests
{
    /// <summary>
    /// Refused samples: an empty value, a '|', a space and a non-ASCII letter. The accepted one
    /// mixes letters, digits, '_', '.', '-' and '~'.
    /// </summary>
    [Theory]
    [InlineData("dev_4f9a.Zk-_~", true)]
    [InlineData("", false)]
    [InlineData("abc|hash", false)]
    [InlineData("abc def", false)]
    [InlineData("jeton-é", false)]
    public void DeviceTokenTakesOnlyWhatItsStoreCanHold(string value, bool valid)
    {
        Assert.Equal(valid, DeviceToken.TryParse(value, out var token));
        // On failure the token is null, so token?.Value is null as well.
        Assert.Equal(valid ? value : null, token?.Value);
    }

    [Fact]
    public void WelcomeKeepsValidFieldsAndTunnelLabels()
    {
        using var document = JsonDocument.Parse("""
            {
              "firstName": "  Ana ",
              "supportUrl": "http://insecure.example",
              "supportEmail": "help@example.com",
              "tunnels": [
                { "id": "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "nom": "Office", "nomAffiche": "Head office" },
                { "id": "not-a-guid", "nom": "Home", "nomAffiche": "Maison" }
              ]
            }
            """);

        // Expected: the first name is trimmed, the non-HTTPS support URL becomes null, and the
        // tunnel whose id is not a GUID is left out. Labels pair nom with nomAffiche.
        var welcome = DeviceWelcome.Read(document.RootElement);

        Assert.NotNull(welcome);
        Assert.Equal("Ana", welcome.FirstName);
        Assert.Null(welcome.SupportUrl);
        Assert.Equal("help@example.com", welcome.SupportEmail);
        Assert.Equal([new TunnelLabel("Office", "Head office")], welcome.Tunnels);
    }
}
