/*
 * Exercises the service's update check and installer launch, upgrade resume and diagnostics upload
 * through ServiceHarness clients, with harness.Api serving as the management API. Service()
 * registers an update environment that trusts the publisher's key and reports version 1.0.0. It
 * also makes the harness's MSI inspector describe a 2.0.0 package with the same upgrade code.
 * Publish() uploads a package and a manifest signed for it, so CheckForUpdatesAsync finds 2.0.0
 * until the manifest expires or is altered. Each test disposes its harness, and the publisher key
 * lives for one test instance.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Core.Updates;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Service.Diagnostics;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;
using ZalvaRa.Stubs;
using ZalvaRa.Tests;

namespace ZalvaRa.Service.Tests;

/// <summary>
/// Update manifests and packages, and diagnostics uploads, through the dispatcher and the
/// management-API stand-in.
/// </summary>
public sealed class UpdateAndDiagnosticsTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Shared by the update environment and the inspected package, so the package counts as
    /// belonging to the installed product.
    /// </summary>
    private static readonly Guid UpgradeCode = new("2f7a6c0e-1b3d-4e59-8a21-6c4d9e0f3b87");

    /// <summary>
    /// A new update-signing key for each test instance. Only manifests it signs can be trusted by
    /// Service().
    /// </summary>
    private readonly UpdateManifestSigner _publisher = UpdateManifestSigner.Generate();

    public void Dispose() => _publisher.Dispose();

    /// <summary>The service with the publisher's update key built in, installed as version 1.0.0.</summary>
    private ServiceHarness Service()
    {
        Assert.True(UpdateSigningKey.TryParse(_publisher.PublicKeyPair, out var key));
        // Installed version 1.0.0 makes the published 2.0.0 newer. The temporary path and the logs
        // folder come from the machine and from the harness's paths.
        var harness = ServiceHarness.Create(services => services.AddSingleton(s => new UpdateEnvironment(
            UpdatePlatforms.Windows, UpdateArchitectures.Current(), SemanticVersion.Parse("1.0.0"), [key], UpgradeCode,
            s.Paths().Logs, Path.GetTempPath(), () => false)));
        ((FixedMsiInspector)harness.Get<IMsiInspector>()).Package = new MsiPackageInfo(UpgradeCode, "2.0.0", "ZalvaRa");
        return harness;
    }

    /// <summary>Publishes version 2.0.0 and its manifest, signed by the publisher.</summary>
    private byte[] Publish(ManagementApiStandIn api, DateTimeOffset issuedAt)
    {
        // The bytes are arbitrary text. The manifest records their lowercase hex SHA-256 and their
        // length, so the published file and the manifest describe the same content.
        var package = Encoding.ASCII.GetBytes("an installer package of version 2.0.0");
        var manifest = UpdateManifestWriter.Sign(new UpdateManifestContent(
            "2.0.0", UpdatePlatforms.Windows, UpdateArchitectures.Current(), UpdateChannels.Stable,
            api.PublishUpdateFile("zalvara-2.0.0.msi", package), Convert.ToHexStringLower(SHA256.HashData(package)),
            package.Length, null, false, issuedAt, issuedAt.AddDays(2), null), _publisher);
        // Stored under the file name built from platform, architecture and the stable channel,
        // which is the name the altered-manifest test overwrites.
        api.PublishUpdateFile(
            UpdateUrls.ManifestFileName(UpdatePlatforms.Windows, UpdateArchitectures.Current(), UpdateChannels.Stable), manifest);
        return manifest;
    }

    [Fact]
    public async Task SignedManifestIsFoundAndItsCheckedPackageInstalled()
    {
        await using var harness = Service();
        var client = await harness.ConnectAsync();
        Publish(harness.Api, DateTimeOffset.UtcNow.AddHours(-1));

        var found = await client.CheckForUpdatesAsync(None);
        Assert.Equal(("available", "2.0.0"), (found.State, found.AvailableVersion));
        // Installing only queues the update. The coordinator's tick does the work that launches
        // the installer once.
        await client.InstallUpdateAsync(None);
        await harness.Get<UpdateCoordinator>().TickAsync(None);

        Assert.Single(((RecordingInstallerLauncher)harness.Get<IInstallerLauncher>()).Launched);
        Assert.Equal("installing", (await client.GetUpdateStatusAsync(None)).State);
    }

    [Fact]
    public async Task ExpiredOrBadlySignedManifestIsRefused()
    {
        await using (var harness = Service())
        {
            var client = await harness.ConnectAsync();
            Publish(harness.Api, DateTimeOffset.UtcNow.AddDays(-3));

            var expired = await client.CheckForUpdatesAsync(None);
            Assert.Equal(("failed", "update_manifest_expired"), (expired.State, expired.ErrorCode));
        }

        await using (var harness = Service())
        {
            var client = await harness.ConnectAsync();
            // The returned manifest text is reused so that a copy can be republished with its
            // version changed.
            var manifest = Encoding.UTF8.GetString(Publish(harness.Api, DateTimeOffset.UtcNow.AddHours(-1)));
            harness.Api.PublishUpdateFile(
                UpdateUrls.ManifestFileName(UpdatePlatforms.Windows, UpdateArchitectures.Current(), UpdateChannels.Stable),
                Encoding.UTF8.GetBytes(manifest.Replace("2.0.0", "3.0.0", StringComparison.Ordinal)));

            var altered = await client.CheckForUpdatesAsync(None);
            Assert.Equal(("failed", "update_manifest_invalid"), (altered.State, altered.ErrorCode));
            Assert.Null(altered.AvailableVersion);
        }
    }

    [Fact]
    public async Task AfterAnUpgradeTheTunnelAndTheAppComeBackWhileTheRecordIsFresh()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await IpcRequestTests.ImportAsync(client);
        // An empty application file in the harness root, so there is an executable the resumer can
        // launch.
        File.WriteAllText(Path.Combine(harness.Root, "ZalvaRa.App.exe"), string.Empty);
        // Session 2 paired with a 32-character string of 'a'. The session id is checked on the
        // launch.
        var session = new KeyValuePair<int, string>(2, new string('a', 32));
        var resumer = harness.Get<UpgradeResumer>();

        // Stamped two hours ago in ticks. This record is too old, so neither the tunnel nor the
        // app is resumed.
        harness.UpgradeResume.Record = new UpgradeResumeRecord(tunnel.Id, [session], DateTime.UtcNow.AddHours(-2).Ticks.ToString());
        await resumer.RunAsync(None);
        Assert.Null(harness.Get<TunnelManager>().Snapshot.ActiveTunnel);
        Assert.Empty(harness.SessionLauncher.Launches);

        // Stamped now, so the same resumer reconnects the tunnel and launches the app once in
        // session 2.
        harness.UpgradeResume.Record = new UpgradeResumeRecord(tunnel.Id, [session], DateTime.UtcNow.Ticks.ToString());
        await resumer.RunAsync(None);
        Assert.Equal(tunnel.Id, harness.Get<TunnelManager>().Snapshot.ActiveTunnel);
        Assert.Equal((2, UpgradeResumer.ApplicationArguments), (harness.SessionLauncher.Launches.Single().SessionId,
            harness.SessionLauncher.Launches.Single().Arguments));
    }

    [Fact]
    public async Task DiagnosticsAreSentWithConsentAndRefusedWithout()
    {
        // Diagnostics go through StandInDiagnosticsSender, so the harness's API records each
        // upload for inspection.
        await using var harness = ServiceHarness.Create(services => services.AddSingleton<IDiagnosticsSender>(
            s => new StandInDiagnosticsSender(s.GetRequiredService<ManagementApiStandIn>())));
        var client = await harness.ConnectAsync();
        DiagnosticsRequest Request(bool consent) => new()
        {
            Consent = consent,
            ConsentTextId = DiagnosticUpload.ConsentTextId,
            ConsentVersion = DiagnosticUpload.ConsentVersion,
            Source = DiagnosticUpload.SourceApp,
            UserMessage = "The tunnel drops every hour.",
        };

        // Without consent the request is refused with "diag_no_consent". The single recorded
        // upload below shows it sent nothing.
        var refused = await client.SendDiagnosticsAsync(Request(false), None);
        var sent = await client.SendDiagnosticsAsync(Request(true), None);

        Assert.Equal("diag_no_consent", refused.Code);
        Assert.Equal(DiagnosticUploadResult.Sent, sent.Code);
        var upload = Assert.Single(harness.Api.DiagnosticUploads);
        // The reference returned to the client is the one the API recorded, and the user's message
        // travels in the upload metadata.
        Assert.Equal(upload.Reference, sent.Reference);
        Assert.Equal("The tunnel drops every hour.", upload.Metadata["userMessage"]?.GetValue<string>());
    }
}
