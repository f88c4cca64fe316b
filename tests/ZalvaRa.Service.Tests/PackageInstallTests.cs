/*
 * Checks that deployment packages are opened, checked and installed by the package installer,
 * either directly through the InstallAsync helper or over IPC through a ServiceHarness. Each
 * refusal is matched to its error: expired, unsigned, addressed to an unknown key, older serial,
 * same serial when a newer one is required, or an unprotected source. After a refusal, no tunnel
 * and no local policy may exist. The last test uses TunnelImportWriter on its own to show how
 * tunnels stored together under one existing name replace it.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Service.Tests;

/// <summary>Deployment packages installed through PackageInstaller.InstallAsync.</summary>
public sealed class PackageInstallTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own ServiceData storage,
    /// and Dispose releases it afterwards.
    /// </summary>
    private readonly ServiceData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Passes a callback that does nothing and no cancellation, so each test sets only the flags it
    /// is checking. With checkSource left null and requireNewer false, the installer gets the
    /// defaults.
    /// </summary>
    private Task<PackageInstallResult> InstallAsync(string package, bool allowUnsigned = false,
        Func<string?>? checkSource = null, bool requireNewer = false) =>
        _data.Installer().InstallAsync(package, allowUnsigned, _ => Task.CompletedTask, CancellationToken.None,
            checkSource, requireNewer);

    [Fact]
    public async Task PackageIsVerifiedThenImportedByAnAdministratorThroughTheService()
    {
        // Registers the device's deployment private keys, parsed from its PEM, so the service in
        // the harness can open packages addressed to this device.
        await using var harness = ServiceHarness.Create(services => services.AddSingleton<Func<IReadOnlyList<DeploymentPrivateKey>>>(
            () => EmbeddedKeys.ParseDeploymentKeys(Encoding.ASCII.GetBytes(_data.DeviceKeyPem))));
        // Trusts only the test signer and requires a signature, so the import must pass the
        // signature check to succeed.
        await harness.Get<IPolicyStore>().WriteTrustAsync(
            new PolicyTrustDocument { Keys = [_data.SignerPublicKey], RequireSignature = true }, CancellationToken.None);
        var request = new PackageRequest { Package = _data.Package() };
        var administrator = await harness.ConnectAsync(ServiceHarness.Administrator);

        // A connection without the administrator role gets the IPC error code "forbidden", not a
        // result.
        var denied = await Assert.ThrowsAsync<IpcClientException>(
            async () => await (await harness.ConnectAsync()).ImportPackageAsync(request, CancellationToken.None));
        // Verifying reports the package's tunnels but installs nothing, so Installed is false
        // until the import that follows.
        var verified = await administrator.VerifyPackageAsync(request, CancellationToken.None);
        var imported = await administrator.ImportPackageAsync(request, CancellationToken.None);

        Assert.Equal("forbidden", denied.Code);
        Assert.Equal((false, "Office"), (verified.Installed, verified.Tunnels[0].DisplayName));
        Assert.True(imported.Installed);
        // Its policy locks the tunnel, and the tunnel it marks is connected.
        var tunnel = Assert.Single((await administrator.ListTunnelsAsync(CancellationToken.None)).Tunnels);
        Assert.Equal(("Office", true, true), (tunnel.DisplayName, tunnel.IsLocked, tunnel.IsActive));
        // The default package carries policy serial 7, the same value the rollback test passes
        // explicitly, and a successful import records it as the last accepted serial.
        Assert.Equal(7, harness.Get<IPolicyStore>().ReadState().LastAcceptedSerial);
    }

    [Fact]
    public async Task ExpiredUnsignedOrForeignPackagesAreRefusedAndWriteNothing()
    {
        await _data.TrustSignerAsync();
        // A freshly made P-256 key that the device holds no private key for, so a package
        // addressed to it cannot be opened.
        using var other = System.Security.Cryptography.ECDiffieHellman.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        Assert.True(DeploymentPublicKey.TryParse(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), out var stranger));

        Assert.Equal(DeploymentErrors.Expired, (await InstallAsync(_data.Package(expiresAt: DateTimeOffset.UtcNow.AddMinutes(-1)))).Error);
        // Once the signer is trusted, allowUnsigned alone cannot admit an unsigned package: it
        // still fails with SignatureInvalid.
        Assert.Equal(DeploymentErrors.SignatureInvalid, (await InstallAsync(_data.Package(signed: false), allowUnsigned: true)).Error);
        Assert.Equal(DeploymentErrors.KeyUnknown, (await InstallAsync(_data.Package(recipient: stranger))).Error);
        Assert.Empty(await _data.TunnelNamesAsync());
        Assert.Null(_data.Policy.ReadLocal());
    }

    [Fact]
    public async Task OlderSerialIsRefusedAndTheSameOneOnlyWhenNewerIsRequired()
    {
        await _data.TrustSignerAsync();
        Assert.True((await InstallAsync(_data.Package(serial: 7))).Succeeded);

        // Serial 6 after 7 is refused as a rollback, even though the tunnel name differs.
        Assert.Equal("deployment_rolled_back", (await InstallAsync(_data.Package(serial: 6, name: "Lab"))).Error);
        // The same serial 7 with requireNewer set is reported as UpToDate, and the result still
        // carries the stored serial.
        var same = await InstallAsync(_data.Package(serial: 7), requireNewer: true);
        Assert.Equal(PackageInstallResult.UpToDate, same.Error);
        Assert.Equal(7, same.Serial);
        // Without requireNewer, the same serial installs again. The single "Office" entry
        // afterwards shows that it replaced the tunnel rather than adding a second one.
        Assert.True((await InstallAsync(_data.Package(serial: 7))).Succeeded);
        Assert.Equal(["Office"], await _data.TunnelNamesAsync());
    }

    [Fact]
    public async Task UnsignedPackageNeedsAProtectedSource()
    {
        // No policy trust: nothing requires a signature.
        var untrusted = await InstallAsync(_data.Package(signed: false), allowUnsigned: true, () => "open to users");
        var trusted = await InstallAsync(_data.Package(signed: false), allowUnsigned: true, () => null);

        Assert.Equal(PackageInstallResult.SourceUntrusted, untrusted.Error);
        // Detail is passed as the failure message, so a refusal shows why.
        Assert.True(trusted.Succeeded, trusted.Detail);
        Assert.Equal(["Office"], await _data.TunnelNamesAsync());
    }

    [Fact]
    public async Task TunnelsImportedTogetherUnderAStoredNameReplaceItOnceAndKeepEachOther()
    {
        var writer = new TunnelImportWriter(_data.Tunnels);
        // All three configurations share the name "Office" and differ only in address, so the name
        // collision is what is under test.
        using var office = ConfParser.Parse("Office", Conf()).Configuration!;
        using var first = ConfParser.Parse("Office", Conf("10.8.0.3/32")).Configuration!;
        using var second = ConfParser.Parse("Office", Conf("10.8.0.4/32")).Configuration!;
        (await writer.StoreAsync([office], CancellationToken.None)).Dispose();

        // Only the first of the two new tunnels takes over the stored "Office". The second does
        // not replace the first, so both remain under the same name.
        using var transaction = await writer.StoreAsync([first, second], CancellationToken.None);

        Assert.Equal([true, false], transaction.Stored.Select(stored => stored.Replaced));
        Assert.Equal(["Office", "Office"], await _data.TunnelNamesAsync());
    }
}
