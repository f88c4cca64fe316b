/*
 * Checks how the diagnostic ZIP builder filters paths and redacts text, and how
 * DiagnosticDestination picks where an upload goes.
 */
using System.IO.Compression;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Diagnostics;

namespace ZalvaRa.Core.Tests;

public sealed class DiagnosticArchiveTests
{
    [Fact]
    public void ArchiveHoldsRedactedAllowedFilesOnly()
    {
        var key = Curve25519KeyGenerator.Generate().PrivateKey.ToBase64String();
        // The builder is given user names to mask, and text passed to Add is redacted before it is
        // stored.
        var builder = new DiagnosticArchiveBuilder(["jdoe"]);

        Assert.True(builder.Add("logs/service.log", $"user jdoe connected\nPrivateKey = {key}\npeer {key}"));
        // A second path differing only in case is refused as a duplicate. A parent-directory path
        // and an .exe name are refused as well.
        Assert.False(builder.Add("LOGS/Service.log", "again"));
        Assert.False(builder.Add("../secrets.txt", "x"));
        Assert.False(builder.Add("tool.exe", "x"));

        // Build returns the ZIP bytes. The single entry must contain neither the user name nor the
        // private key, and must contain the mask text in their place.
        using var zip = new ZipArchive(new MemoryStream(builder.Build()!));
        var entry = Assert.Single(zip.Entries);
        var text = new StreamReader(entry.Open()).ReadToEnd();
        Assert.Equal("logs/service.log", entry.FullName);
        Assert.DoesNotContain("jdoe", text, StringComparison.Ordinal);
        Assert.DoesNotContain(key, text, StringComparison.Ordinal);
        Assert.Contains(DiagnosticRedactor.Mask, text, StringComparison.Ordinal);
    }

    [Fact]
    public void LinkedDeviceSendsOnlyToItsManagedServer()
    {
        var anonymous = new Uri("https://support.example/upload");

        // A linked device with an HTTPS API base gets the diagnostics path under that base. With
        // an HTTP base the result is null, with no fallback to the anonymous endpoint. An unlinked
        // device with no base gets the anonymous destination.
        Assert.Equal(new Uri("https://api.example/v1/diagnostics"),
            DiagnosticDestination.Choose(new Uri("https://api.example/v1/"), true, anonymous)!.Endpoint);
        Assert.Null(DiagnosticDestination.Choose(new Uri("http://api.example/v1/"), true, anonymous));
        Assert.True(DiagnosticDestination.Choose(null, false, anonymous)!.IsAnonymous);
    }
}
