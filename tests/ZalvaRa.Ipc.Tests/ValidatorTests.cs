/*
 * HexColorValidator accepts '#' followed by exactly six hexadecimal digits of either case. It
 * refuses a value without '#', one with five digits, and one with a trailing newline.
 */
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Ipc.Tests;

public sealed class ValidatorTests
{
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
