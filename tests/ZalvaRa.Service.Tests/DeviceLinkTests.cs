using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Device;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Policy;
using ZalvaRa.Ipc;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Hosting;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Profile;
using ZalvaRa.Service.Setup;
using ZalvaRa.Stubs;
using ZalvaRa.Tests;

namespace ZalvaRa.Service.Tests;

/// <summary>
/// Install keys, the device link and profile updates, through the dispatcher and the
/// management-API stand-in. The key's package is fetched by 005's InstallKeyFetcher over the
/// stand-in, the Windows AES-GCM (bcrypt) doubled by .NET's.
/// </summary>
public sealed class DeviceLinkTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static readonly string Edition = StandInKeySource.Edition;

    /// <summary>
    /// Organisation-side material: the device key PEM, the signer's public key and the signed
    /// packages that the tests issue and publish.
    /// </summary>
    private readonly ServiceData _organisation = new();

    public void Dispose() => _organisation.Dispose();

    /// <summary>The service of this device, its deployment key the organisation's recipient.</summary>
    private async Task<(ServiceHarness Harness, IpcClient Client)> ServiceAsync()
    {
        var harness = ServiceHarness.Create(services =>
        {
            services.AddSingleton(new RegistryMachineIdentity("6b1f0d3e-52c4-4a8e-9d37-0f2a4c1e7b95"));
            // The factory parses the organisation's device key PEM on each call, so the service
            // holds the deployment key that the packages are addressed to.
            services.AddSingleton<Func<IReadOnlyList<DeploymentPrivateKey>>>(
                () => EmbeddedKeys.ParseDeploymentKeys(Encoding.ASCII.GetBytes(_organisation.DeviceKeyPem)));
            services.AddSingleton<IInstallKeySource>(s => new StandInKeySource(s.GetRequiredService<ManagementApiStandIn>()));
        });
        // Trust is written before any request, listing only the organisation's signer key with
        // RequireSignature set.
        await harness.Get<IPolicyStore>().WriteTrustAsync(
            new PolicyTrustDocument { Keys = [_organisation.SignerPublicKey], RequireSignature = true }, None);
        // The caller owns the harness and must dispose it; the client is already connected.
        return (harness, await harness.ConnectAsync());
    }

    /// <summary>
    /// The service receives the key only in its canonical string form.
    /// </summary>
    private static Task<ProfileResult> ImportAsync(IpcClient client, InstallKey key) =>
        client.ImportInstallKeyAsync(new InstallKeyRequest { Key = key.ToCanonicalString() }, None);

    [Fact]
    public async Task IssuedKeyIsImportedAndTheDeviceLinked()
    {
        var (harness, client) = await ServiceAsync();
        await using var _ = harness;
        var key = InstallKey.Generate();
        var locator = harness.Api.IssueInstallKey(key, Edition, _organisation.Package());

        var result = await ImportAsync(client, key);

        Assert.Equal("imported", result.Outcome);
        // "Office" is the tunnel name inside the default package.
        Assert.Equal(["Office"], result.Tunnels);
        Assert.Equal(["Office"], (await client.ListTunnelsAsync(None)).Tunnels.Select(tunnel => tunnel.DisplayName));
        var state = await client.GetStateAsync(None);
        Assert.True(state.HasProfileKey);
        Assert.True(state.HasDeviceToken);
        var report = Assert.Single(harness.Api.Reports);
        Assert.Equal((locator, InstallKeyProof.ResultOk), (report.Locator, report.Result));

        // The uninstaller's unlink: the server forgets the token, and so does the device.
        await DeviceReports.TryUnlinkAsync(harness.Get<IDeviceApi>(), harness.Get<IDeviceTokenStore>(), None);
        Assert.Single(harness.Api.UnlinkedTokens);
        Assert.False((await client.GetStateAsync(None)).HasDeviceToken);
    }

    [Fact]
    public async Task WrongKeyIsRefusedAndCounted()
    {
        var (harness, client) = await ServiceAsync();
        await using var _ = harness;
        harness.Api.IssueInstallKey(InstallKey.Generate(), Edition, _organisation.Package());

        var first = await ImportAsync(client, InstallKey.Generate());
        var second = await ImportAsync(client, InstallKey.Generate());

        // The first wrong key is refused outright; the second hits the attempt limit and comes
        // with a positive retry delay.
        Assert.Equal("key_revoked", first.Outcome);
        Assert.Equal("key_attempts_limited", second.Outcome);
        Assert.True(second.RetryAfterSeconds > 0);
        // Neither refusal imports a tunnel or links the device.
        Assert.Empty((await client.ListTunnelsAsync(None)).Tunnels);
        Assert.False((await client.GetStateAsync(None)).HasDeviceToken);
    }

    [Fact]
    public async Task ProfileUpdateIsOfferedThenApplied()
    {
        var (harness, client) = await ServiceAsync();
        await using var _ = harness;
        var key = InstallKey.Generate();
        var locator = harness.Api.IssueInstallKey(key, Edition, _organisation.Package());
        Assert.Equal("imported", (await ImportAsync(client, key)).Outcome);
        // Right after the import there is nothing newer than the imported package.
        Assert.Equal("up_to_date", (await client.UpdateProfileAsync(None)).Outcome);

        // Serial 8 replaces the profile with one whose tunnel is named "Lab".
        harness.Api.PublishProfile(locator, 8, _organisation.Package(serial: 8, name: "Lab"));
        var offer = await client.UpdateProfileAsync(None);
        // An agreement for serial 7 no longer matches the pending serial 8, so it is answered with
        // update_changed and serial 8, and nothing is applied.
        var stale = await client.ApplyProfileUpdateAsync(Agreement(7), None);
        var applied = await client.ApplyProfileUpdateAsync(Agreement(8), None);

        Assert.Equal(("update_pending", 8L), (offer.Outcome, offer.Serial));
        Assert.Equal(("update_changed", 8L), (stale.Outcome, stale.Serial));
        Assert.Equal(("updated", 8L), (applied.Outcome, applied.Serial));
        Assert.Equal(["Lab"], applied.Tunnels);
        Assert.Contains("Lab", (await client.ListTunnelsAsync(None)).Tunnels.Select(tunnel => tunnel.DisplayName));
        // Once 8 is applied, asking again finds nothing newer.
        Assert.Equal("up_to_date", (await client.UpdateProfileAsync(None)).Outcome);
    }

    [Fact]
    public async Task TheSyncServiceSyncsAtStartAndAgainWhenAsked()
    {
        var (harness, client) = await ServiceAsync();
        await using var _ = harness;
        var key = InstallKey.Generate();
        var locator = harness.Api.IssueInstallKey(key, Edition, _organisation.Package());
        Assert.Equal("imported", (await ImportAsync(client, key)).Outcome);
        // Pushed states are queued in order; the subscription is made before the sync service
        // starts, so its first push is not missed.
        var pushed = Channel.CreateUnbounded<ServiceState>();
        client.StateChanged += (_, state) => pushed.Writer.TryWrite(state);
        await client.SubscribeAsync(None);

        await harness.StartAsync<DeviceSyncService>();
        // The first sync shows up as a pushed state whose device CheckedAt is set.
        var synced = await IpcRequestTests.NextAsync(pushed.Reader, state => state.Device?.CheckedAt is not null);
        harness.Api.PublishProfile(locator, 8, _organisation.Package(serial: 8, name: "Lab"));
        // The explicit request triggers a second sync, which finds the serial 8 profile and pushes
        // a pending update.
        await client.SyncDeviceAsync(None);
        var offered = await IpcRequestTests.NextAsync(pushed.Reader, state => state.Device!.UpdatePending);

        Assert.Equal((DeviceStates.Active, false), (synced.Device!.State, synced.Device.UpdatePending));
        // The offer carries the published serial 8 and notice id 1.
        Assert.Equal((8, 1), (offered.Device!.UpdateSerial, offered.Device.UpdateNoticeId));
    }

    [Fact]
    public async Task LinkTheServerForgotAsksForTheKeyAgain()
    {
        var (harness, client) = await ServiceAsync();
        await using var _ = harness;
        var key = InstallKey.Generate();
        harness.Api.IssueInstallKey(key, Edition, _organisation.Package());
        Assert.Equal("imported", (await ImportAsync(client, key)).Outcome);
        var token = await harness.Get<IDeviceTokenStore>().LoadAsync(None);
        // Unlinking with the stored token makes the server forget the device, while the device
        // still holds that token.
        await harness.Get<IDeviceApi>().UnlinkAsync(token!, None);

        var lost = await client.UpdateProfileAsync(None);
        var state = await client.GetStateAsync(None);
        // Reissuing the same key with a serial 8 package lets the device link again.
        harness.Api.IssueInstallKey(key, Edition, _organisation.Package(serial: 8));
        var recovered = await ImportAsync(client, key);

        // The server's answer clears the token on the device and marks that a new key is needed.
        Assert.Equal(("device_unknown", true), (lost.Outcome, lost.OfferKey));
        Assert.True(state.Device!.NeedsNewKey);
        Assert.False(state.HasDeviceToken);
        Assert.Equal("imported", recovered.Outcome);
        Assert.True((await client.GetStateAsync(None)).HasDeviceToken);
    }

    /// <summary>
    /// Agreement with notice 0 that acknowledges the interruption; only the serial varies between
    /// calls.
    /// </summary>
    private static ApplyProfileUpdateRequest Agreement(long serial) =>
        new() { Serial = serial, NoticeId = 0, AcknowledgesInterruption = true };
}
