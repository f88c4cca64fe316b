/*
 * Drives the dispatcher's requests through a real IpcClient connected to a ServiceHarness. The
 * tests cover tunnel import, listing, reading, saving and deleting; connect and disconnect with
 * the states pushed to a subscriber; policy locks and per-operation rules; settings; the session
 * history and the journal; and the error codes for bad input. Refusals are checked through the
 * Code of the IpcClientException the client throws. ImportAsync and NextAsync are internal and are
 * also used by the other test classes for imports and for waiting on pushed items.
 */
using System.Threading.Channels;
using ZalvaRa.Core.Policy;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Service.Tests;

/// <summary>The IPC requests of the dispatcher, through IpcClient, IpcSession and the service as Program.cs joins it.</summary>
public sealed class IpcRequestTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Imports TestConf's configuration under the given name; the defaults give a tunnel named
    /// "Office".
    /// </summary>
    internal static async Task<TunnelDetails> ImportAsync(IpcClient client, string displayName = "Office") =>
        await client.ImportTunnelAsync(new ImportTunnelRequest { DisplayName = displayName, ConfText = Conf() }, None);

    /// <summary>
    /// Reads items in arrival order and discards each one that does not match until one does.
    /// Discarded items are lost to later calls: if "connecting" then "connected" were pushed,
    /// waiting for "connected" drops "connecting".
    /// </summary>
    internal static async Task<T> NextAsync<T>(ChannelReader<T> reader, Func<T, bool> match)
    {
        // One ten-second deadline covers the whole wait; when it runs out, ReadAsync throws
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var item = await reader.ReadAsync(timeout.Token);
            if (match(item))
            {
                return item;
            }
        }
    }

    [Fact]
    public async Task AnImportedTunnelIsListedReadSavedAndDeleted()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();

        var imported = await ImportAsync(client);
        var listed = Assert.Single((await client.ListTunnelsAsync(None)).Tunnels);
        Assert.Equal((imported.Id, "Office", false), (listed.Id, listed.DisplayName, listed.IsActive));

        var details = await client.GetTunnelAsync(imported.Id, None);
        // The address and the peer endpoint come from TestConf's configuration.
        Assert.Equal(["10.8.0.2/32"], details.Addresses);
        Assert.True(details.HasPrivateKey);
        var peer = Assert.Single(details.Peers);
        Assert.Equal("vpn.example.org:51820", peer.Endpoint);

        // The private key is left out of the save, so the stored one is kept.
        await client.SaveTunnelAsync(new SaveTunnelRequest
        {
            Id = details.Id,
            DisplayName = "Head office",
            Addresses = ["10.8.0.3/32"],
            DnsServers = details.DnsServers,
            Peers = [new SaveTunnelPeer { PublicKey = peer.PublicKey, Endpoint = peer.Endpoint, AllowedIps = peer.AllowedIps }],
        }, None);
        var saved = await client.GetTunnelAsync(details.Id, None);
        // An unchanged public key shows that the private key it derives from was kept.
        Assert.Equal(("Head office", details.PublicKey), (saved.DisplayName, saved.PublicKey));
        Assert.Equal(["10.8.0.3/32"], saved.Addresses);

        // DeleteTunnelAsync answers with the tunnels that remain, which is none here.
        Assert.Empty((await client.DeleteTunnelAsync(details.Id, None)).Tunnels);
        Assert.Empty((await client.ListTunnelsAsync(None)).Tunnels);
    }

    [Fact]
    public async Task ConnectAndDisconnectArePushedToASubscriber()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        var pushed = Channel.CreateUnbounded<ServiceState>();
        client.StateChanged += (_, state) => pushed.Writer.TryWrite(state);
        // Subscribing answers with the current state; later changes arrive through StateChanged.
        Assert.Equal("disconnected", (await client.SubscribeAsync(None)).Status);

        // The reply already reports connected, while the pushes still arrive one by one in order.
        var connected = await client.ConnectTunnelAsync(tunnel.Id, None);
        Assert.Equal(("connected", tunnel.Id, "Office"), (connected.Status, connected.ActiveTunnel, connected.ActiveTunnelDisplayName));
        // Matching everything takes the pushes strictly in order, so this also checks their
        // sequence.
        Assert.Equal("connecting", (await NextAsync(pushed.Reader, _ => true)).Status);
        Assert.Equal("connected", (await NextAsync(pushed.Reader, _ => true)).Status);
        var service = Assert.Single(harness.ServiceControl.Services);
        // The tunnel's service is named after the tunnel id.
        Assert.EndsWith(tunnel.Id, service.Key);
        Assert.True((await client.ListTunnelsAsync(None)).Tunnels.Single().IsActive);

        Assert.Equal("disconnected", (await client.DisconnectTunnelAsync(None)).Status);
        Assert.Equal("disconnecting", (await NextAsync(pushed.Reader, _ => true)).Status);
        Assert.Equal("disconnected", (await NextAsync(pushed.Reader, _ => true)).Status);
        Assert.Empty(harness.ServiceControl.Services);
    }

    [Fact]
    public async Task AConnectCancelledWhileConnectingIsReportedAsFailed()
    {
        await using var harness = ServiceHarness.Create();
        var tunnel = await ImportAsync(await harness.ConnectAsync());
        var manager = harness.Get<TunnelManager>();
        using var cancel = new CancellationTokenSource();
        // Cancels the caller's token as soon as the manager publishes connecting, so the
        // cancellation lands in the middle of the connect.
        manager.StateChanged += (_, state) =>
        {
            if (state.Status == "connecting")
            {
                cancel.Cancel();
            }
        };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.ConnectAsync(tunnel.Id, cancel.Token));

        // A connect cancelled midway ends as failed, with the tunnel still named as the active
        // one.
        Assert.Equal(("failed", tunnel.Id), (manager.Snapshot.Status, manager.Snapshot.ActiveTunnel));
    }

    [Fact]
    public async Task ATunnelThePolicyLocksIsNeitherSavedNorDeleted()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        // The policy file is written directly on disk; the very next list already reports the
        // lock.
        await File.WriteAllBytesAsync(harness.Paths.PlainPolicyFile,
            TunnelPolicyParser.Serialize(TunnelPolicy.Default with { LockedTunnels = ["Office"] }));

        Assert.True((await client.ListTunnelsAsync(None)).Tunnels.Single().IsLocked);
        var save = await Assert.ThrowsAsync<IpcClientException>(() => client.SaveTunnelAsync(new SaveTunnelRequest
        {
            Id = tunnel.Id,
            DisplayName = "Renamed",
            Addresses = tunnel.Addresses,
            Peers = [new SaveTunnelPeer { PublicKey = tunnel.Peers[0].PublicKey, AllowedIps = ["0.0.0.0/0"] }],
        }, None));
        Assert.Equal("tunnel_locked", save.Code);
        var delete = await Assert.ThrowsAsync<IpcClientException>(() => client.DeleteTunnelAsync(tunnel.Id, None));
        Assert.Equal("tunnel_locked", delete.Code);
        // Connecting is the policy's connect rule, not the lock's.
        Assert.Equal("connected", (await client.ConnectTunnelAsync(tunnel.Id, None)).Status);
    }

    [Fact]
    public async Task SettingsAreSavedAndReadBack()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();

        var saved = await client.SaveSettingsAsync(new SaveSettingsRequest { AutoConnect = true, StartWithWindows = true }, None);
        // CanChange is true, and the startup double is switched on by StartWithWindows.
        Assert.Equal((true, true, true), (saved.AutoConnect, saved.StartWithWindows, saved.CanChange));
        Assert.True(harness.Startup.Enabled);

        // A second connection reads the settings back, so they do not depend on the session that
        // saved them.
        var read = await (await harness.ConnectAsync()).GetSettingsAsync(None);
        Assert.Equal((true, true), (read.AutoConnect, read.StartWithWindows));
    }

    [Fact]
    public async Task AConnectionIsRecordedInTheSessionHistoryAndTheJournal()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();
        var tunnel = await ImportAsync(client);
        // Journal entries arrive through EventLogged only after SubscribeAsync.
        var logged = Channel.CreateUnbounded<JournalEvent>();
        client.EventLogged += (_, entry) => logged.Writer.TryWrite(entry);
        await client.SubscribeAsync(None);

        await client.ConnectTunnelAsync(tunnel.Id, None);
        // Waiting for the journal's "connected" entry makes sure the session has been opened
        // before the history is read.
        await NextAsync(logged.Reader, entry => entry.Code == "connected");
        var open = await client.GetSessionsAsync(None);
        Assert.Equal((tunnel.Id, "Office"), (open.Current?.TunnelId, open.Current?.TunnelName));

        await client.DisconnectTunnelAsync(None);
        await NextAsync(logged.Reader, entry => entry.Code == "disconnected");
        var closed = await client.GetSessionsAsync(None);
        Assert.Null(closed.Current);
        // A disconnect requested by the client closes the session with end cause "user".
        Assert.Equal("user", Assert.Single(closed.Sessions).EndCause);

        // With Limit 1 only the newest entry, the disconnect, comes back, and HasMore shows that
        // older entries exist.
        var events = await client.GetEventsAsync(new EventListRequest { Limit = 1 }, None);
        Assert.Equal(("disconnected", "Office", true), (events.Events.Single().Code, events.Events.Single().TunnelName, events.HasMore));
        // Paging before that entry's sequence number gives the connect, the oldest one, with
        // nothing more behind it.
        var older = await client.GetEventsAsync(new EventListRequest { BeforeSequence = events.Events[0].Sequence }, None);
        Assert.Equal(("connected", false), (older.Events.Single().Code, older.HasMore));
        Assert.Equal(tunnel.Id, (await client.GetSettingsAsync(None)).LastTunnelId);
    }

    [Fact]
    public async Task UnknownTunnelsAndBadNamesAreRefused()
    {
        await using var harness = ServiceHarness.Create();
        var client = await harness.ConnectAsync();

        Assert.Equal("not_found", (await Assert.ThrowsAsync<IpcClientException>(() => client.ConnectTunnelAsync("absent", None))).Code);
        Assert.Equal("not_found", (await Assert.ThrowsAsync<IpcClientException>(() => client.GetTunnelAsync("absent", None))).Code);
        Assert.Equal("not_found", (await Assert.ThrowsAsync<IpcClientException>(() => client.DeleteTunnelAsync("absent", None))).Code);
        // A path-like id is answered as not_found, like any other unknown id.
        Assert.Equal("not_found", (await Assert.ThrowsAsync<IpcClientException>(() => client.ConnectTunnelAsync(@"..\Tunnels\x", None))).Code);

        var blank = await Assert.ThrowsAsync<IpcClientException>(() => ImportAsync(client, "  "));
        Assert.Equal("validation_failed", blank.Code);
        // The issue names the field at fault, here the blank display name.
        Assert.Contains(blank.Error!.Issues!, issue => issue.Field == "displayName");
        var broken = await Assert.ThrowsAsync<IpcClientException>(() =>
            client.ImportTunnelAsync(new ImportTunnelRequest { DisplayName = "Broken", ConfText = "[Interface]\nAddress = nowhere\n" }, None));
        Assert.Equal("validation_failed", broken.Code);

        await ImportAsync(client);
        // A name that differs only in case counts as a duplicate, and the first tunnel stays the
        // only one.
        var again = await Assert.ThrowsAsync<IpcClientException>(() => ImportAsync(client, "office"));
        Assert.Equal("already_exists", again.Code);
        Assert.Single((await client.ListTunnelsAsync(None)).Tunnels);
    }

    [Fact]
    public async Task CallersAreRefusedWhatThePolicyDoesNotGrantThem()
    {
        await using var harness = ServiceHarness.Create();
        // A caller built with these IpcPeer values is refused even when it only reads the state.
        var service = await harness.ConnectAsync(new IpcPeer("S-1-5-20", 900, false, false));
        Assert.Equal("forbidden", (await Assert.ThrowsAsync<IpcClientException>(() => service.GetStateAsync(None))).Code);

        var user = await harness.ConnectAsync();
        var tunnel = await ImportAsync(user);
        // Connecting is granted to administrators only; every other operation is open to everyone.
        await File.WriteAllBytesAsync(harness.Paths.PlainPolicyFile, TunnelPolicyParser.Serialize(TunnelPolicy.Default with
        {
            Rules = TunnelOperations.All.ToDictionary(operation => operation,
                operation => operation == "connect" ? PolicyAudiences.Administrators : PolicyAudiences.Everyone),
        }));

        var state = await user.GetStateAsync(None);
        // The state reports what the caller may do: here disconnect but not connect.
        Assert.Equal((false, true), (state.CanConnect, state.CanDisconnect));
        Assert.Equal("forbidden", (await Assert.ThrowsAsync<IpcClientException>(() => user.ConnectTunnelAsync(tunnel.Id, None))).Code);
        var administrator = await harness.ConnectAsync(ServiceHarness.Administrator);
        // The same tunnel connects for a caller connected as the harness's administrator.
        Assert.Equal("connected", (await administrator.ConnectTunnelAsync(tunnel.Id, None)).Status);
    }
}
