/*
 * VendorProfile.FromAssembly reads branding names from the assembly's AssemblyMetadataAttribute
 * pairs. The first test reads the test assembly's own metadata. The other tests build in-memory
 * assemblies that carry only chosen pairs. A missing PipeName throws InvalidOperationException
 * naming the key, and a pipe name of ".." throws ArgumentException. An accent colour that is not a
 * hex colour becomes null instead of failing the load.
 */
using System.Reflection;
using System.Reflection.Emit;
using ZalvaRa.Platform.Branding;

namespace ZalvaRa.Ipc.Tests;

public sealed class VendorProfileTests
{
    [Fact]
    public void FromAssembly_ReadsTheProductNamesFromMetadata()
    {
        var profile = VendorProfile.FromAssembly(typeof(VendorProfileTests).Assembly);

        Assert.Equal(
            ("ZalvaRa Test", "ZalvaRaTest", "ZalvaRaTunnel$", "ZalvaRa.Test", "ZalvaRaTest", "#1A2B3C"),
            (profile.ProductName, profile.ServiceName, profile.TunnelServicePrefix, profile.PipeName, profile.DataFolderName, profile.AccentColor));
    }

    [Fact]
    public void FromAssembly_MissingKey_NamesIt()
    {
        // Every pair except the pipe name is supplied, so the exception must name that key.
        var assembly = WithMetadata(("ZalvaRa.ProductName", "P"), ("ZalvaRa.ServiceName", "S"), ("ZalvaRa.TunnelServicePrefix", "T"), ("ZalvaRa.DataFolder", "D"));

        var exception = Assert.Throws<InvalidOperationException>(() => VendorProfile.FromAssembly(assembly));

        Assert.Contains("ZalvaRa.PipeName", exception.Message);
    }

    [Fact]
    public void FromAssembly_InvalidIdentifierOrAccentColour()
    {
        var invalidPipe = WithMetadata(("ZalvaRa.ProductName", "P"), ("ZalvaRa.ServiceName", "S"), ("ZalvaRa.TunnelServicePrefix", "T"), ("ZalvaRa.PipeName", ".."), ("ZalvaRa.DataFolder", "D"));
        var invalidAccent = WithMetadata(("ZalvaRa.ProductName", "P"), ("ZalvaRa.ServiceName", "S"), ("ZalvaRa.TunnelServicePrefix", "T"), ("ZalvaRa.PipeName", "N"), ("ZalvaRa.DataFolder", "D"), ("ZalvaRa.AccentColor", "blue"));

        Assert.Throws<ArgumentException>(() => VendorProfile.FromAssembly(invalidPipe));
        // The invalid accent does not stop the profile from loading; only that one value is
        // dropped.
        Assert.Null(VendorProfile.FromAssembly(invalidAccent).AccentColor);
    }

    private static Assembly WithMetadata(params (string Key, string Value)[] items)
    {
        // The two-string constructor that each key/value pair is applied through.
        var constructor = typeof(AssemblyMetadataAttribute).GetConstructor([typeof(string), typeof(string)])!;
        // A GUID makes each assembly name unique, so repeated calls never clash. Run access keeps
        // the assembly in memory only.
        return AssemblyBuilder.DefineDynamicAssembly(
            new AssemblyName("Metadata" + Guid.NewGuid().ToString("N")),
            AssemblyBuilderAccess.Run,
            items.Select(item => new CustomAttributeBuilder(constructor, [item.Key, item.Value])));
    }
}
