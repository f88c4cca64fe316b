/*
 * Tests how UpdateUrls names a manifest. The file name joins platform, architecture and channel,
 * with no channel part for stable. A channel or casing outside the known values throws
 * ArgumentException. The name is resolved beneath the endpoint's path, even though the endpoint
 * has no trailing slash.
 */
using ZalvaRa.Core.Updates;

namespace ZalvaRa.Core.Tests;

public sealed class UpdateValuesTests
{
    [Fact]
    public void ManifestAddressNamesItsChannelAndRefusesUnknownValues()
    {
        var endpoint = new Uri("https://updates.example/manifests");

        Assert.Equal("https://updates.example/manifests/windows-x64.json",
            UpdateUrls.ManifestUrl(endpoint, "windows", "x64", "stable").AbsoluteUri);
        Assert.Equal("windows-arm64-beta.json", UpdateUrls.ManifestFileName("windows", "arm64", "beta"));
        Assert.Throws<ArgumentException>(() => UpdateUrls.ManifestFileName("windows", "x64", "nightly"));
        Assert.Throws<ArgumentException>(() => UpdateUrls.ManifestFileName("windows", "X64", "stable"));
    }
}
