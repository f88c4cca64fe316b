using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Ipc.Tests;

public sealed class ValidatorTests
{
    [Theory]
    [InlineData("office-1.vpn$", true)]
    [InlineData("", false)]
    [InlineData("office\n", false)]
    [InlineData("bureau é", false)]
    public void TunnelName(string name, bool valid)
    {
        Assert.Equal(valid, TunnelNameValidator.IsValid(name));
    }

    [Theory]
    [InlineData("#1a2B3c", true)]
    [InlineData("1A2B3C", false)]
    [InlineData("#1A2B3", false)]
    [InlineData("#1A2B3C\n", false)]
    public void HexColor(string value, bool valid)
    {
        Assert.Equal(valid, HexColorValidator.IsValid(value));
    }
}
