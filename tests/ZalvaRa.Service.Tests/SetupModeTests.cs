/*
 * Runs the setup-mode cores for policy import, configuration or package import, snapshot rollback
 * and uninstall cleanup, wired as their hosts wire them. Files(content) writes the content to a
 * temporary "source" file next to the data root. The reader it returns ignores the requested path,
 * so the C:\Setup paths in the command lines are only parsed and never opened. ImportConfigAsync
 * and ImportPolicyAsync parse installer-style command lines and then run the core. Each core is
 * given a callback that saves the installer snapshot for its step, and
 * RollbackRestoresTheSnapshotAndCommitDiscardsIt restores or discards that snapshot. The uninstall
 * test builds UninstallCleanup over an in-memory service control manager.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Service.Tests;

/// <summary>
/// The setup modes' cores as their hosts build them: the source file read from a temporary
/// folder in place of the installer's path, its folder taken as protected.
/// </summary>
public sealed class SetupModeTests : IDisposable
{
    /// <summary>
    /// The same path is given to the tunnel service created for "office" and to the cleanup. The
    /// "other" service points at a different executable and survives the cleanup.
    /// </summary>
    private const string Executable = "/opt/zalvara/ZalvaRa.exe";

    private readonly ServiceData _data = new();
    private readonly string _source;
    private readonly InstallerSnapshot _snapshot;

    public SetupModeTests()
    {
        // Places the source file in the parent of the data root, so writing it never touches the
        // folders the cores read and clean.
        _source = Path.Combine(Path.GetDirectoryName(_data.Paths.Root)!, "source");
        // The snapshot works on the same paths and files as the cores, so a restore undoes exactly
        // what an import wrote.
        _snapshot = new InstallerSnapshot(_data.Paths, _data.Files, NullLogger<InstallerSnapshot>.Instance);
    }

    public void Dispose() => _data.Dispose();

    private ConfigImportFiles Files(string content)
    {
        File.WriteAllText(_source, content);
        // Every read is redirected to _source, truncated to the maxLength the core asks for. The
        // other two delegates answer false and null for any argument.
        return new ConfigImportFiles((_, maxLength) => SourceFileReader.Read(_source, maxLength), _ => false, (_, _) => null!);
    }

    private Task<int> ImportConfigAsync(string content, params string[] options)
    {
        // The collection spread appends the caller's options after the command and file path.
        // TryParse must accept the line, or the test fails before the core runs.
        Assert.True(ConfigImport.TryParse(["/import-config", @"C:\Setup\office.conf", .. options], out var parsed));
        // PackageTunnelRecord is kept beside the policy state path, so tunnels installed from a
        // package are recorded in the same storage as the policy.
        return new ConfigImport(_data.Tunnels, new CoreKeyPairGenerator(), _data.Installer(), _data.Policy, Files(content),
            ct => _snapshot.SaveAsync(InstallerSnapshot.ConfigStep, ct), NullLogger<ConfigImport>.Instance,
            packageTunnels: new PackageTunnelRecord(_data.Files, _data.Paths.PolicyState)).RunAsync(parsed!, CancellationToken.None);
    }

    private Task<int> ImportPolicyAsync(string token)
    {
        // Supplies the signer's public key and requires a signature, so only a token signed by
        // _data.Signer is accepted.
        Assert.True(PolicyImport.TryParse(["/import-policy", "--file", @"C:\Setup\policy.jwt",
            "--public-key", _data.SignerPublicKey, "--require-signature"], out var options));
        return new PolicyImport(_data.Policy, Files(token), ct => _snapshot.SaveAsync(InstallerSnapshot.PolicyStep, ct),
            TimeProvider.System, NullLogger<PolicyImport>.Instance).RunAsync(options, CancellationToken.None);
    }

    /// <summary>
    /// A policy that locks "Office", issued one minute ago with serial 3. The import test checks
    /// that serial afterwards.
    /// </summary>
    private string SignedPolicy() => PolicyJwt.Sign(TunnelPolicy.Default with { LockedTunnels = ["Office"] },
        _data.Signer, "organisation", 3, DateTimeOffset.UtcNow.AddMinutes(-1), null);

    [Fact]
    public async Task SignedPolicyFileIsImportedWithItsAnchor()
    {
        var token = SignedPolicy();

        Assert.Equal(PolicyImport.Success, await ImportPolicyAsync(token));

        // The token is stored exactly as imported, as ASCII bytes, and the key from the command
        // line becomes the stored trust anchor.
        Assert.Equal(token, Encoding.ASCII.GetString(_data.Policy.ReadLocal()!));
        Assert.Equal([_data.SignerPublicKey], _data.Policy.ReadTrustDocument()!.Keys);
        Assert.Equal(3, _data.Policy.ReadState().LastAcceptedSerial);
    }

    [Fact]
    public async Task TamperedPolicyFileIsRefusedAndNothingIsWritten()
    {
        var parts = SignedPolicy().Split('.');
        // Changes only the first character of the signature segment, always to a different one:
        // "Axyz" becomes "Bxyz", while any other first letter becomes "A". The signature then no
        // longer matches.
        parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2][1..];

        Assert.Equal(PolicyImport.PolicySignatureInvalid, await ImportPolicyAsync(string.Join('.', parts)));

        Assert.Null(_data.Policy.ReadLocal());
        // A refused token also leaves no trust anchor behind, even though the key came from the
        // command line.
        Assert.Null(_data.Policy.ReadTrustDocument());
    }

    [Fact]
    public async Task ConfIsImportedAndItsConnectionRecorded()
    {
        // "--name" overrides the display name, and "--connect" records the new tunnel's id as the
        // pending connection.
        Assert.Equal(ConfigImport.Success, await ImportConfigAsync(Conf(), "--name", "office", "--connect"));

        var entry = Assert.Single(await new TunnelCatalog(_data.Tunnels).ListAsync(CancellationToken.None));
        Assert.Equal("office", entry.DisplayName);
        Assert.Equal(entry.Id, _data.Policy.ReadState().PendingConnect);
    }

    [Fact]
    public async Task PackageIsInstalledAndARefusedOneEndsWithItsExitCode()
    {
        await _data.TrustSignerAsync();

        // The same entry point accepts package content in place of a .conf file. An expired
        // package ends with the PackageExpired exit code rather than Success.
        Assert.Equal(ConfigImport.PackageExpired,
            await ImportConfigAsync(_data.Package(expiresAt: DateTimeOffset.UtcNow.AddMinutes(-1))));
        Assert.Equal(ConfigImport.Success, await ImportConfigAsync(_data.Package()));

        Assert.Equal(["Office"], await _data.TunnelNamesAsync());
        // The package marks a tunnel to connect, so a successful install leaves a pending
        // connection.
        Assert.NotNull(_data.Policy.ReadState().PendingConnect);
    }

    [Fact]
    public async Task RollbackRestoresTheSnapshotAndCommitDiscardsIt()
    {
        Assert.Equal(ConfigImport.Success, await ImportConfigAsync(Conf(), "--name", "office"));
        // Restoring returns 0 and removes the tunnel that the import added after the snapshot was
        // saved.
        Assert.Equal(0, await _snapshot.RestoreAsync(InstallerSnapshot.ConfigStep, CancellationToken.None));
        Assert.Empty(await _data.TunnelNamesAsync());

        Assert.Equal(ConfigImport.Success, await ImportConfigAsync(Conf(), "--name", "office"));
        // Discarding empties the backup folder, so the later restore still returns 0 but leaves
        // the imported tunnel in place.
        _snapshot.Discard();
        Assert.Empty(Directory.GetFiles(_data.Paths.Backup));
        Assert.Equal(0, await _snapshot.RestoreAsync(InstallerSnapshot.ConfigStep, CancellationToken.None));
        Assert.Equal(["office"], await _data.TunnelNamesAsync());
    }

    [Fact]
    public async Task UninstallCleanupRemovesTunnelsUnlessItsRuleKeepsThem()
    {
        Assert.Equal(ConfigImport.Success, await ImportConfigAsync(Conf(), "--name", "office"));
        var scm = new MemoryServiceControlManager();
        // Registers the tunnel service for "office" with its protected configuration file under
        // the Active folder.
        scm.Create(TunnelServiceSpec.Create(ServiceData.Vendor, "office", Executable, Path.Combine(_data.Paths.Active, "office.conf.dpapi")));
        scm.Create(TunnelServiceSpec.Create(ServiceData.Vendor, "other", "/opt/other/vpn.exe", "/opt/other/other.conf"));
        // Creates Active so that its removal by the cleanup can be checked.
        Directory.CreateDirectory(_data.Paths.Active);
        // The installed policy forces keeping the tunnels.
        await _data.Policy.WriteLocalAsync(TunnelPolicyParser.Serialize(TunnelPolicy.Default with
        {
            Installation = new InstallationPolicy { KeepTunnelsOnUninstall = new InstallOption(true, true) },
        }), false, CancellationToken.None);
        // keepTunnelsPolicy invalidates and refreshes this provider on each call, so each cleanup
        // run sees the policy as it is stored at that moment.
        var provider = new TunnelPolicyProvider(_data.Policy, TimeProvider.System, NullLogger<TunnelPolicyProvider>.Instance);
        var cleanup = new UninstallCleanup(
            new TunnelServiceManager(scm, ServiceData.Vendor, Executable, NullLogger<TunnelServiceManager>.Instance,
                TimeSpan.FromMilliseconds(1)),
            scm, () => scm.Services.Keys.ToList(), ServiceData.Vendor, _data.Paths, Executable,
            NullLogger<UninstallCleanup>.Instance, TimeSpan.Zero,
            keepTunnelsPolicy: () => UninstallCleanupHost.InstalledKeepTunnels(
                () => { provider.Invalidate(); return provider.RefreshAsync(CancellationToken.None).GetAwaiter().GetResult(); },
                new MemoryUninstallRuleRecord(), NullLogger.Instance)!);

        // The forced keep rule saves the imported tunnel. The "office" service and the Active
        // folder are still removed, and only the "other" service is left.
        Assert.Equal(UninstallCleanup.Success, await cleanup.RunAsync(true, false, true, CancellationToken.None));
        Assert.Equal(["office"], await _data.TunnelNamesAsync());
        Assert.Equal(["ZalvaRaTunnel$other"], scm.Services.Keys);
        Assert.False(Directory.Exists(_data.Paths.Active));

        await _data.Policy.DeleteLocalAsync(CancellationToken.None);
        // With the local policy deleted and the first argument false, this run removes the whole
        // tunnels folder.
        Assert.Equal(UninstallCleanup.Success, await cleanup.RunAsync(false, false, true, CancellationToken.None));
        Assert.False(Directory.Exists(_data.Paths.Tunnels));
    }
}
