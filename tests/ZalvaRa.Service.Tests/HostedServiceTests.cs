using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Core.Crypto.Jose;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Updates;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Tunnel;
using ZalvaRa.Platform.Windows.Services;
using ZalvaRa.Service.History;
using ZalvaRa.Service.Hosting;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;
using ZalvaRa.Tests;
using static ZalvaRa.Service.Tests.IpcRequestTests;

namespace ZalvaRa.Service.Tests;

/// <summary>The hosted services of Program.cs over the real classes they drive.</summary>
public sealed class HostedServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>Waits for the manager to publish a state with <paramref name="status"/>.</summary>
    private static Task<ConnectionSnapshot> StateAsync(TunnelManager manager, string status)
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // thread that raises StateChanged.
        var reached = new TaskCompletionSource<ConnectionSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached; TrySetResult keeps the first matching snapshot and ignores
        // any later ones.
        manager.StateChanged += (_, snapshot) =>
        {
            if (snapshot.Status == status) reached.TrySetResult(snapshot);
        };
        // Fails with a TimeoutException if no snapshot with that status arrives within ten
        // seconds.
        return reached.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AutoConnectConnectsTheConfiguredTunnelOnStart()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        // AutoConnect on, plus the tunnel recorded as the last one used, is what the service needs
        // in order to connect on start.
        await client.SaveSettingsAsync(new() { AutoConnect = true }, None);
        await harness.Get<MachineSettingsService>().RecordLastTunnelAsync(tunnel.Id, "Office", None);
        var manager = harness.Get<TunnelManager>();
        // The wait is set up before the start so a fast connect is not missed.
        var connected = StateAsync(manager, "connected");

        await harness.StartAsync<AutoConnectService>();

        Assert.Equal(tunnel.Id, (await connected).ActiveTunnel);
    }

    [Fact]
    public async Task AutoConnectWaitsForAUserToSignIn()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        await client.SaveSettingsAsync(new() { AutoConnect = true }, None);
        await harness.Get<MachineSettingsService>().RecordLastTunnelAsync(tunnel.Id, "Office", None);
        // With no signed-in session, auto-connect has to hold back.
        harness.SessionProbe.Session = null;
        var manager = harness.Get<TunnelManager>();
        var connected = StateAsync(manager, "connected");

        await harness.StartAsync<AutoConnectService>();
        // Half a second gives a premature connect time to show up; the tunnel must still be
        // disconnected.
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        Assert.Equal("disconnected", manager.Snapshot.Status);
        // Once a session appears, the pending connect goes ahead without another start.
        harness.SessionProbe.Session = 1;

        Assert.Equal(tunnel.Id, (await connected).ActiveTunnel);
    }

    [Fact]
    public async Task TheMonitorAdoptsATunnelStillRunningAndStopsItWithTheService()
    {
        await using var harness = ServiceHarness.Create();
        var tunnel = await ImportAsync(await harness.ConnectAsync());
        // The service stopped while the tunnel's own service went on running.
        var service = TunnelServiceSpec.ServiceNameOf(harness.Get<ZalvaRa.Platform.Branding.VendorProfile>(), tunnel.Id);
        // The service-control double reports the tunnel's service as already running before the
        // monitor starts.
        harness.ServiceControl.Services[service] = new ServiceStatusInfo(TunnelState.Running, 4242, 0);
        var startedAt = DateTimeOffset.UtcNow.AddHours(-1);
        // An open history session from an hour ago; the adopted connection takes its
        // ConnectedSince from this session.
        await harness.Get<SessionHistory>().StartAsync(tunnel.Id, "Office", startedAt, None);

        await harness.StartAsync<TunnelMonitorService>();
        var manager = harness.Get<TunnelManager>();
        Assert.Equal(("connected", tunnel.Id, startedAt), (manager.Snapshot.Status, manager.Snapshot.ActiveTunnel, manager.Snapshot.ConnectedSince));

        await harness.StopAsync<TunnelMonitorService>();
        Assert.Equal("disconnected", manager.Snapshot.Status);
        // Stopping the monitor both disconnects and removes the tunnel's service from the double.
        Assert.DoesNotContain(service, harness.ServiceControl.Services.Keys);
    }

    [Fact]
    public async Task TheMonitorReportsATunnelWhoseServiceStoppedAsLost()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        await client.ConnectTunnelAsync(tunnel.Id, None);
        var manager = harness.Get<TunnelManager>();
        await harness.StartAsync<TunnelMonitorService>();
        // The wait is created after the monitor starts, so only a failure reported from then on
        // counts.
        var failed = StateAsync(manager, "failed");

        var service = Assert.Single(harness.ServiceControl.Services).Key;
        // The tunnel's service turning Off without a disconnect request is what the monitor
        // reports as a failure.
        harness.ServiceControl.Services[service] = new ServiceStatusInfo(TunnelState.Off, 0, 1);

        // Both reads await the same completed task, so they see one snapshot.
        Assert.Equal(("tunnel_failed", tunnel.Id), ((await failed).ErrorCode, (await failed).ActiveTunnel));
    }

    [Fact]
    public async Task TheIpcServiceEndsItsSessionsWhenItStops()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        Assert.Equal("disconnected", (await client.GetStateAsync(None)).Status);
        // Continuations run asynchronously so that setting the result does not run the test on the
        // session's closing path.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Closed += (_, _) => closed.TrySetResult();

        await harness.StopAsync<IpcHostedService>();

        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Stopping the hosted service closes sessions that are already open, not just the
        // listener.
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task RemotePolicyIsFetchedOnStartAndKeptWhenTheAddressFails()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        await ImportAsync(client);
        var signer = P256KeyMaterial.Generate();
        using var key = P256KeyMaterial.LoadSigningKey(signer.PrivateKeyPem);
        // A policy that locks "Office", signed with the freshly generated P-256 key, serial 3,
        // valid from a minute ago to a day ahead.
        var token = PolicyJwt.Sign(TunnelPolicy.Default with { LockedTunnels = ["Office"] }, key, "organisation", 3,
            DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
        var published = true;
        harness.Api.Map(HttpMethod.Get, "policy/tunnels.jwt", (_, _) => Task.FromResult(published
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(token), Headers = { ETag = new("\"3\"") } }
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));
        var store = harness.Get<IPolicyStore>();
        await store.WriteTrustAsync(new PolicyTrustDocument
        {
            Keys = [signer.PublicKeyBase64],
            RequireSignature = true,
            PolicyUrl = new Uri(harness.Api.BaseAddress, "policy/tunnels.jwt").AbsoluteUri,
        }, None);
        var received = new TaskCompletionSource<PolicySnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        harness.Get<ITunnelPolicyProvider>().Changed += (_, policy) =>
        {
            // Only a policy resolved from the remote source completes the wait; local resolutions
            // are ignored.
            if (policy.Resolved.Source == "remote") received.TrySetResult(policy);
        };

        await harness.StartAsync<RemotePolicyService>();

        var policy = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("remote", 3L), (policy.Resolved.Source, policy.Policy.Serial));
        // The ETag is stored with the policy, and the lock already shows in the tunnel list.
        Assert.Equal("\"3\"", store.ReadState().RemoteEntityTag);
        Assert.True((await client.ListTunnelsAsync(None)).Tunnels.Single().IsLocked);

        published = false;
        // A refresh that fails keeps the last remote policy: the source stays remote, the failure
        // is flagged with no error code, and the stored token is unchanged.
        await harness.Get<RemotePolicyRefresher>().RefreshAsync(None);
        var state = await client.GetStateAsync(None);
        Assert.Equal(("remote", true, null), (state.PolicySource, state.PolicyRefreshFailed, state.PolicyErrorCode));
        Assert.Equal(token, store.ReadRemoteToken());
    }

    [Fact]
    public async Task TheUninstallRuleFollowsThePolicy()
    {
        await using var harness = ServiceHarness.Create();
        // The rule starts as (false, false), so a change made by the service is visible.
        harness.UninstallRule.Rule = new InstallOption(false, false);
        await harness.Get<IPolicyStore>().WriteLocalAsync(TunnelPolicyParser.Serialize(TunnelPolicy.Default with
        {
            Installation = InstallationPolicy.Empty with { KeepTunnelsOnUninstall = new InstallOption(true, true) },
        }), false, None);

        await harness.StartAsync<UninstallRuleService>();

        // After start the rule equals the policy's KeepTunnelsOnUninstall option.
        Assert.Equal(new InstallOption(true, true), harness.UninstallRule.Rule);
    }
    [Fact]
    public async Task TheUpdateScheduleChecksTheManifestAtStart()
    {
        using var signer = UpdateManifestSigner.Generate();
        // The generated signer's public key must parse before it can be given to the update
        // environment as a trusted key.
        Assert.True(UpdateSigningKey.TryParse(signer.PublicKeyPair, out var key));
        // The environment reports 1.0.0 as the installed version and trusts only the parsed key.
        await using var harness = ServiceHarness.Create(services => services.AddSingleton(s => new UpdateEnvironment(
            "windows", UpdateArchitectures.Current(), SemanticVersion.Parse("1.0.0"), [key], null,
            s.Paths().Logs, Path.GetTempPath(), () => false)));
        byte[] package = [1, 2, 3, 4];
        // A four-byte package is published; the manifest below commits to its lowercase hex
        // SHA-256 and its length.
        var packageUrl = harness.Api.PublishUpdateFile("ZalvaRa-1.1.0.msi", package);
        // The manifest is placed where the service looks for Windows, the current architecture and
        // the stable channel.
        var manifestUrl = UpdateUrls.ManifestUrl(harness.Api.UpdateBaseAddress, "windows", UpdateArchitectures.Current(), "stable");
        harness.Api.PublishUpdateFile(harness.Api.UpdateBaseAddress.MakeRelativeUri(manifestUrl).ToString(), UpdateManifestWriter.Sign(
            new UpdateManifestContent("1.1.0", "windows", UpdateArchitectures.Current(), "stable", packageUrl,
                Convert.ToHexStringLower(SHA256.HashData(package)), package.Length, null, false,
                DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(6), null), signer));
        var coordinator = harness.Get<UpdateCoordinator>();
        var offered = new TaskCompletionSource<ZalvaRa.Ipc.Messages.UpdateStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        coordinator.Changed += (_, status) =>
        {
            // Only a status that offers a version completes the wait.
            if (status.AvailableVersion is not null) offered.TrySetResult(status);
        };

        await harness.StartAsync<UpdateService>();

        var status = await offered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("1.1.0", "1.0.0"), (status.AvailableVersion, status.InstalledVersion));
        // A successful check also records when it last succeeded.
        Assert.NotNull(coordinator.Status.LastSuccessAt);
    }
}
