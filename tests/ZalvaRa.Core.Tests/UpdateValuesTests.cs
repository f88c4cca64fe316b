using ZalvaRa.Core.Updates;

namespace ZalvaRa.Core.Tests;

public sealed class UpdateValuesTests
{
    [Fact]
    public void VersionsParseStrictlyAndOrderPreReleasesFirst()
    {
        Assert.True(SemanticVersion.TryParse("1.8.0-beta.1+build.7", out var beta));
        var release = SemanticVersion.Parse("1.8.0");

        Assert.True(beta < release);
        Assert.True(SemanticVersion.Parse("1.10.0") > release);
        Assert.Equal("1.8.0-beta.1+build.7", beta.Text);
        Assert.Equal("1.8.0", beta.CoreText);
        Assert.False(SemanticVersion.TryParse("1.8", out _));
        Assert.False(SemanticVersion.TryParse(null, out _));
    }

    [Fact]
    public void UpdateIsMandatoryBelowItsMinimumVersion()
    {
        var manifest = new UpdateManifest(
            SemanticVersion.Parse("2.0.0"), UpdatePlatforms.Windows, UpdateArchitectures.X64, UpdateChannels.Stable,
            new Uri("https://updates.example/zalvara.msi"), new string('a', 64), 1024, SemanticVersion.Parse("1.5.0"),
            false, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddDays(1), null, "key-1");

        Assert.True(manifest.IsMandatoryFor(SemanticVersion.Parse("1.4.9")));
        Assert.False(manifest.IsMandatoryFor(SemanticVersion.Parse("1.5.0")));
        Assert.True((manifest with { Mandatory = true }).IsMandatoryFor(SemanticVersion.Parse("1.9.0")));
    }

    [Fact]
    public void ManifestAddressNamesItsChannelAndRefusesUnknownValues()
    {
        var endpoint = new Uri("https://updates.example/manifests");

        Assert.Equal("https://updates.example/manifests/windows-x64.json",
            UpdateUrls.ManifestUrl(endpoint, "windows", "x64", "stable").AbsoluteUri);
        Assert.Equal("windows-arm64-beta.json", UpdateUrls.ManifestFileName("windows", "arm64", "beta"));
        Assert.Contains(UpdateArchitectures.Current(), UpdateArchitectures.All);
        Assert.Throws<ArgumentException>(() => UpdateUrls.ManifestFileName("windows", "x64", "nightly"));
        Assert.Throws<ArgumentException>(() => UpdateUrls.ManifestFileName("windows", "X64", "stable"));
    }
}
