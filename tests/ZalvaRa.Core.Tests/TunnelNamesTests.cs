/*
 * Tests the naming rules for tunnels. TunnelName limits identifiers to a narrow character set and
 * to TunnelName.Length characters. TunnelIdGenerator turns a display name into an id, asking a
 * caller-supplied predicate whether a candidate is taken. TunnelDisplayName compares and validates
 * the names users see. ManagedTunnelLabel maps tunnel ids to package-supplied labels through
 * selector delegates, so it works over any tunnel type.
 */
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Tests;

public sealed class TunnelNamesTests
{
    /// <summary>
    /// Carries only the four values that ManagedTunnelLabel reads through its selectors.
    /// </summary>
    private sealed record Tunnel(string Id, string Name, bool Locked, bool FromPackage);

    /// <summary>
    /// The rows accept letters, digits and - . _ + =. They refuse $, an empty string, a space, a
    /// backslash, and a trailing newline. The newline row shows that the whole string is checked,
    /// not just up to a line end.
    /// </summary>
    [Theory]
    [InlineData("office-1", true)]
    [InlineData("a.b_c+d=", true)]
    [InlineData("a$b", false)]
    [InlineData("", false)]
    [InlineData("two words", false)]
    [InlineData("office\n", false)]
    [InlineData("..\\x", false)]
    public void TunnelNameTakesOnlyItsNarrowSet(string name, bool valid)
    {
        Assert.Equal(valid, TunnelName.IsValid(name));
        // A name one character past the limit is refused on every row.
        Assert.False(TunnelName.IsValid(new string('a', TunnelName.Length + 1)));
    }

    [Fact]
    public void IdIsDerivedFromTheDisplayNameAndMadeFree()
    {
        // The parentheses are dropped and the space becomes a hyphen.
        Assert.Equal("VPN-work", TunnelIdGenerator.Generate("VPN (work)", _ => false));
        // The name is trimmed, the double space collapses to one hyphen and é loses its accent.
        // The predicate reports "Bureau-Montreal" as taken, so the suffix -2 is added.
        Assert.Equal("Bureau-Montreal-2", TunnelIdGenerator.Generate(" Bureau  Montréal ", id => id == "Bureau-Montreal"));
        // When no character survives the derivation, the generator returns the Fallback id.
        Assert.Equal(TunnelIdGenerator.Fallback, TunnelIdGenerator.Generate("★★★", _ => false));
    }

    [Fact]
    public void DisplayNamesCompareAsOneAndRefuseHiddenCharacters()
    {
        // The comparison ignores leading spaces and case, and treats a precomposed é as equal to E
        // followed by a combining acute accent.
        Assert.True(TunnelDisplayName.AreSame("  Café", "CAFE\u0301"));
        Assert.True(TunnelDisplayName.IsValid("Bureau 🇨🇦"));
        // A right-to-left override character is refused even inside otherwise plain text.
        Assert.False(TunnelDisplayName.IsValid("abc\u202Eexe"));
        Assert.False(TunnelDisplayName.IsValid("   "));
    }

    [Fact]
    public void ManagedLabelsNameOnlyPackageTunnelsAndNeverALookAlike()
    {
        // t1 is locked and from the package, t2 is from the package but unlocked, and t3 is the
        // user's own tunnel.
        Tunnel[] tunnels = [new("t1", "Office", true, true), new("t2", "Home", false, true), new("t3", "Lab", false, false)];

        // A label list is supplied here, and the profile name "Ignored" appears in no result.
        var labels = ManagedTunnelLabel.LabelsOf(
            tunnels, tunnel => tunnel.Id, tunnel => tunnel.Name, tunnel => tunnel.Locked, tunnel => tunnel.FromPackage,
            "Ignored", [("Office", "Head office"), ("Home", "1ab"), ("Lab", "Lab 2")]);

        // Home's label would read as the user's own Lab tunnel, and Lab is not from the package.
        Assert.Equal(new Dictionary<string, string> { ["t1"] = "Head office" }, labels);
        // ShownName uses the label when the id has one.
        Assert.Equal("Head office", ManagedTunnelLabel.ShownName("t1", "Office", labels));
        // With no label, ShownName returns the tunnel's own name.
        Assert.Equal("Home", ManagedTunnelLabel.ShownName("t2", "Home", labels));
        // A label that mixes scripts is refused outright.
        Assert.Null(ManagedTunnelLabel.Validate("p\u0430ypal"));
    }

    [Fact]
    public void ProfileNameLabelsTheOneLockedPackageTunnel()
    {
        // Only t1 is both locked and from the package.
        Tunnel[] tunnels = [new("t1", "Office", true, true), new("t2", "Home", false, true)];

        // With no label list, the profile name becomes the label, but only for the locked package
        // tunnel.
        var labels = ManagedTunnelLabel.LabelsOf(
            tunnels, tunnel => tunnel.Id, tunnel => tunnel.Name, tunnel => tunnel.Locked, tunnel => tunnel.FromPackage,
            "Acme VPN", null);

        Assert.Equal(new Dictionary<string, string> { ["t1"] = "Acme VPN" }, labels);
    }
}
