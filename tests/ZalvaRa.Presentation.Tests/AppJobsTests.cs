/*
 * Runs each of the App's jobs end to end: view models inside AppWorld talk to the service over its
 * pipe, and assertions check both the pages and the service's state through world.Client and
 * world.Service. Results crossing the pipe land asynchronously, so tests wait with UntilAsync
 * before asserting what the App shows. The tests steer what the service sees by setting the
 * world's adapter statistics, clock, management API, MSI inspector and installer launcher, and by
 * answering its confirmation prompts. Two tests register extra services through RunAsync's second
 * argument before the world starts.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Updates;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Platform.Windows.Tunnel;
using ZalvaRa.Platform.Windows.Updates;
using ZalvaRa.Presentation.Notifications;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.ViewModels;
using ZalvaRa.Service.Device;
using ZalvaRa.Service.Policy;
using ZalvaRa.Service.Setup;
using ZalvaRa.Service.Tunnels;
using ZalvaRa.Service.Updates;
using ZalvaRa.Tests;
using static ZalvaRa.Presentation.Tests.AppWorld;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Presentation.Tests;

/// <summary>Each job of the App through its view model, on the service over its pipe.</summary>
public sealed class AppJobsTests
{
    [Fact]
    public Task HomeConnectsAndDisconnectsTheChosenTunnel() => AppWorld.RunAsync(async world =>
    {
        // The tunnel is added before the shell starts, so Home already shows it as the chosen
        // site.
        var office = await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        var home = world.Shell.Home;
        Assert.Equal("Office", home.SiteName);

        // The command returns before the connection settles, so the test waits for Connected and
        // for the transition to end.
        await home.ToggleConnectionCommand.ExecuteAsync(null);
        await UntilAsync(() => home.VisualState == ConnectionVisualState.Connected && !home.IsTransitioning);
        Assert.Equal(office.Id, world.Shell.Main.ActiveTunnel);
        Assert.Equal(Strings.Main_Disconnect, home.PowerButtonText);
        // The tunnels list marks the same tunnel active.
        Assert.True(Assert.Single(world.Shell.Tunnels.Items).IsActive);

        await home.ToggleConnectionCommand.ExecuteAsync(null);
        await UntilAsync(() => home.VisualState == ConnectionVisualState.Disconnected);
        // Disconnecting removes the tunnel's service from the service control manager.
        Assert.Empty(world.Service.ServiceControl.Services);
        Assert.False(world.Shell.Tunnels.Items.Single().IsActive);
    });

    [Fact]
    public Task AnImportedConfIsPreviewedThenListed() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.ShowTunnels();
        world.Shell.Tunnels.ImportCommand.Execute(null);
        var import = Assert.IsType<ImportTunnelViewModel>(world.Shell.CurrentPage);
        // The picked file is Office.conf with the default configuration; browsing takes the tunnel
        // name from the file name without its extension.
        world.File = new PickedFile("Office.conf", Conf());

        await import.BrowseCommand.ExecuteAsync(null);
        Assert.Equal("Office", import.Name);
        Assert.Equal(LocalizedFormat.Format(Strings.Import_SourceLine, "Office.conf"), import.SourceText);
        Assert.Equal(("10.8.0.2/32", "vpn.example.org:51820", 1), (import.Preview!.Addresses, import.Preview.Endpoint, import.Preview.ServerCount));

        // Kept so the stored public key can be compared with what the preview showed.
        var preview = import.Preview;

        await import.ImportCommand.ExecuteAsync(null);
        Assert.Same(world.Shell.Tunnels, world.Shell.CurrentPage);
        // The list refreshes asynchronously after the import returns to it.
        await UntilAsync(() => world.Shell.Tunnels.Items.Count == 1);
        var row = world.Shell.Tunnels.Items.Single();
        Assert.Equal("Office", row.Name);
        // The imported tunnel also becomes the main view's selection.
        Assert.Equal(row.Id, world.Shell.Main.SelectedTunnel);
        var stored = await world.Client.GetTunnelAsync(row.Id, None);
        Assert.Equal(preview.PublicKey, stored.PublicKey);
    });

    [Fact]
    public Task ATunnelIsDeletedFromTheListOnlyOnceConfirmed() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        world.Shell.ShowTunnels();
        var row = Assert.Single(world.Shell.Tunnels.Items);
        // Answer is what the confirmation prompt returns; false declines, so the first delete
        // changes nothing.
        world.Answer = false;

        await row.DeleteCommand.ExecuteAsync(null);
        Assert.Single(await world.Client.ListTunnelsAsync(None));

        world.Answer = true;
        await row.DeleteCommand.ExecuteAsync(null);
        // Every prompt raised for a delete is marked destructive.
        Assert.All(world.Confirmations, request => Assert.True(request.IsDestructive));
        Assert.Empty(await world.Client.ListTunnelsAsync(None));
        Assert.True(world.Shell.Tunnels.IsEmpty);
        Assert.False(world.Shell.Main.HasTunnels);
    });

    [Fact]
    public Task TheEditorCreatesATunnelWithANewKeyThenSavesItsChanges() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.ShowTunnels();
        await world.Shell.Tunnels.AddCommand.ExecuteAsync(null);
        var editor = Assert.IsType<TunnelEditorViewModel>(world.Shell.CurrentPage);
        // A new tunnel starts with no private key.
        Assert.Equal(Strings.Editor_PrivateKeyNone, editor.PrivateKeyStatus);

        await editor.GenerateKeyCommand.ExecuteAsync(null);
        editor.Name = "Office";
        editor.Addresses = "10.8.0.2/32";
        editor.ServerPublicKey = Core.Crypto.Curve25519KeyGenerator.Generate().PublicKey.ToBase64String();
        editor.Endpoint = "vpn.example.org:51820";
        // With AllowedIps untouched, the peer routes all traffic through both IPv4 and IPv6
        // default routes, as checked below.
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.Same(world.Shell.Tunnels, world.Shell.CurrentPage);
        var created = Assert.Single(await world.Client.ListTunnelsAsync(None));
        var stored = await world.Client.GetTunnelAsync(created.Id, None);
        Assert.Equal(editor.PublicKey, stored.PublicKey);
        Assert.Equal(["0.0.0.0/0", "::/0"], stored.Peers.Single().AllowedIps);

        await UntilAsync(() => world.Shell.Tunnels.Items.Count == 1);
        await world.Shell.Tunnels.Items.Single().EditCommand.ExecuteAsync(null);
        editor = Assert.IsType<TunnelEditorViewModel>(world.Shell.CurrentPage);
        // An edited tunnel shows that a secret is stored without showing the key itself.
        Assert.Equal(("Office", "10.8.0.2/32", Strings.Editor_SecretStored), (editor.Name, editor.Addresses, editor.PrivateKeyStatus));
        editor.Name = "Head office";
        // Turning off RoutesAllTraffic makes the typed AllowedIps take effect, split at the comma
        // into two ranges.
        editor.RoutesAllTraffic = false;
        editor.AllowedIps = "10.8.0.0/24, 10.9.0.0/24";
        // Replacing a stored key asks for confirmation first; the changed key checked below shows
        // the prompt let it proceed.
        await editor.GenerateKeyCommand.ExecuteAsync(null);
        Assert.Equal(Strings.Editor_ReplacePrivateKeyTitle, Assert.Single(world.Confirmations).Title);
        await editor.SaveCommand.ExecuteAsync(null);

        var saved = await world.Client.GetTunnelAsync(created.Id, None);
        Assert.Equal(("Head office", editor.PublicKey), (saved.DisplayName, saved.PublicKey));
        // The saved public key comes from the new key, not the first one.
        Assert.NotEqual(stored.PublicKey, saved.PublicKey);
        Assert.Equal(["10.8.0.0/24", "10.9.0.0/24"], saved.Peers.Single().AllowedIps);
    });

    [Fact]
    public Task AnInstallKeyTheServerDoesNotKnowIsRefusedWithItsMessage() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.OpenInstallKey();
        var install = Assert.IsType<InstallKeyViewModel>(world.Shell.CurrentPage);

        // A well-formed key that the management API was never given.
        install.Entry.Value = InstallKey.Generate().ToCanonicalString();
        await install.ImportCommand.ExecuteAsync(null);

        Assert.True(install.IsResultError);
        Assert.Equal(Strings.Profile_Unavailable, install.ResultText);
        // Unlike leaving the page, a server refusal keeps the typed key in the entry.
        Assert.NotEmpty(install.Entry.Value);
    });

    [Fact]
    public Task TheJournalShowsTheSessionAndFiltersIt() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);
        // Connect then disconnect, which gives two connection entries in the journal.
        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);
        world.Shell.ShowJournal();
        var journal = world.Shell.Journal;
        await UntilAsync(() => journal.Entries.Count(entry => entry.IsConnection) == 2);
        Assert.Contains(journal.Entries, entry => entry.Message == LocalizedFormat.Format(Strings.Journal_Connected, "Office"));

        // No errors were logged, so the Errors filter leaves the journal empty and shows the
        // filtered-empty text.
        journal.Filter = JournalFilter.Errors;

        Assert.True(journal.IsEmpty);
        Assert.Equal(Strings.Journal_EmptyFiltered, journal.EmptyText);
        journal.Filter = JournalFilter.Connections;
        // The Connections filter keeps exactly the connect and disconnect entries.
        Assert.Equal(2, journal.Entries.Count);
    });

    [Fact]
    public Task SettingsAreSavedAndALockedOneIsPutBack() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.ShowSettings();
        var settings = world.Shell.Settings;
        await UntilAsync(() => settings.IsMachineSettingsLoaded);

        // Each personal setting is stored, then handed to the tray.
        settings.Theme = "dark";
        await UntilAsync(() => world.Shell.Tray.Preferences.Theme == "dark");
        // A language change is flagged as needing a restart.
        settings.Language = "fr-CA";
        await UntilAsync(() => world.Shell.Tray.Preferences.Language == "fr-CA");
        Assert.True(settings.IsRestartNeeded);
        // The tray's preferences are exactly what was stored.
        Assert.Equal(world.Shell.Tray.Preferences, await world.Preferences.LoadAsync());
        // AutoConnect is saved through the service and read back from its settings, not from the
        // preferences file.
        settings.AutoConnect = true;
        await UntilAsync(() => !settings.IsSaving);
        Assert.True((await world.Client.GetSettingsAsync(None)).AutoConnect);

        // Writing this policy to the plain policy file locks start-with-Windows off, as the
        // assertions after the next line show.
        await File.WriteAllBytesAsync(world.Service.Paths.PlainPolicyFile, TunnelPolicyParser.Serialize(TunnelPolicy.Default with
        {
            Installation = InstallationPolicy.Empty with { Autostart = new InstallOption(false, true) },
        }));
        // The user's request to enable it is put back to false once the lock is seen, and the
        // machine's startup stays disabled.
        settings.StartWithWindows = true;

        await UntilAsync(() => settings.IsStartWithWindowsLocked);
        Assert.False(settings.StartWithWindows);
        Assert.Equal(Strings.Common_ManagedByOrganization, settings.StartWithWindowsLockedReason);
        Assert.False(world.Service.Startup.Enabled);
    });

    [Fact]
    public Task DiagnosticsAreSentWithConsentAndTheirReferenceCopied() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.ShowSupport();
        var support = world.Shell.Support;
        // Sending is disabled until consent is given.
        Assert.False(support.SendCommand.CanExecute(null));

        support.Consent = true;
        support.Message = "The tunnel drops every hour.";
        await support.SendCommand.ExecuteAsync(null);

        // Exactly one upload reached the API, and its reference is the one the page shows.
        var upload = Assert.Single(world.Service.Api.DiagnosticUploads);
        Assert.Equal(upload.Reference, support.Reference);
        Assert.Equal(LocalizedFormat.Format(Strings.Diag_Sent, upload.Reference), support.ResultText);
        // Consent is cleared after a send, so the next send needs it again.
        Assert.False(support.Consent);
        await support.CopyReferenceCommand.ExecuteAsync(null);
        Assert.Equal(upload.Reference, world.Clipboard);
    });

    [Fact]
    public Task StatisticsFollowTheTrafficThenListTheEndedSession() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        world.Shell.ShowStatistics();
        var statistics = world.Shell.Statistics;
        // Waits for the page's first refresh before checking it has no sessions.
        await UntilAsync(() => !statistics.RefreshCommand.IsRunning);
        Assert.False(statistics.HasSessions);
        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);

        // The service's monitor reads the adapter: a handshake, then two seconds on, 4000 bytes in
        // and 2000 out. Its pushes come in order, so the handshake shown means the connect's are in.
        var handshake = world.Time.GetUtcNow();
        world.Service.Statistics.Statistics = new AdapterStatistics(0, 0, handshake);
        await world.Service.Get<TunnelManager>().RefreshAsync(None);
        await UntilAsync(() => statistics.LastHandshakeText != Strings.Handshake_Never);
        world.Time.Advance(TimeSpan.FromSeconds(2));
        world.Service.Statistics.Statistics = new AdapterStatistics(4000, 2000, handshake);
        await world.Service.Get<TunnelManager>().RefreshAsync(None);

        // 4000 bytes in two seconds is 2000 per second received and 2000 bytes is 1000 per second
        // sent; the peak matches the received rate, 2000.
        await UntilAsync(() => statistics.TotalReceivedText == DisplayFormatter.FormatBytes(4000));
        Assert.Equal((DisplayFormatter.FormatRate(2000), DisplayFormatter.FormatRate(1000), 2000d),
            (statistics.ReceivedRateText, statistics.SentRateText, statistics.PeakBytesPerSecond));
        Assert.Equal(Strings.Statistics_QualityGood, statistics.QualityText);
        await statistics.ToggleDetailsCommand.ExecuteAsync(null);
        // Details show the tunnel's address and server once toggled open.
        Assert.Equal(("10.8.0.2/32", "vpn.example.org:51820"), (statistics.AddressesText, statistics.ServerText));

        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);
        // The service records the ended session on its own writer; the page's refresh lists it.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            // Polls every 10 ms for up to ten seconds; once the timeout fires the delay throws and
            // the test fails.
            while ((await world.Client.GetSessionsAsync(None)).Sessions.Count == 0)
            {
                await Task.Delay(10, timeout.Token);
            }
        }

        await statistics.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Office", Assert.Single(statistics.RecentSessions).TunnelName);
        // After the disconnect, the live total drops to zero and the details are cleared.
        Assert.Equal(DisplayFormatter.FormatBytes(0), statistics.TotalReceivedText);
        Assert.Null(statistics.AddressesText);
    });

    [Fact]
    public Task TheTrayMenuConnectsATunnelTellsOfItAndOpensAPage() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        var tray = world.Shell.Tray;
        var notices = new List<ConnectionNotification>();
        var opened = 0;
        // Notices and open requests are captured so their counts can be checked.
        tray.ConnectionNotificationRequested += (_, notice) => notices.Add(notice);
        tray.OpenRequested += (_, _) => opened++;
        Assert.Equal(("Office", false), (tray.Tunnels.Single().Name, tray.Tunnels.Single().IsActive));

        await tray.Tunnels.Single().Command.ExecuteAsync(null);

        await UntilAsync(() => tray.Tunnels.Single().IsActive);
        Assert.Equal(("Connected", Strings.Main_Disconnect), (tray.IconToken, tray.ToggleText));
        Assert.Contains("Office", tray.ToolTipText);
        // Connecting raises exactly one notice, titled as connected and naming the tunnel.
        var notice = Assert.Single(notices);
        Assert.Equal(Strings.Notify_ConnectedTitle, notice.Title);
        Assert.Contains("Office", notice.Message);

        // Opening statistics from the tray switches the shell's page and raises OpenRequested
        // once.
        tray.OpenStatisticsCommand.Execute(null);
        Assert.Same(world.Shell.Statistics, world.Shell.CurrentPage);
        Assert.Equal(1, opened);
    });

    [Fact]
    public async Task TheUpdateBannerTellsOfANewVersionOnceThenInstallsIt()
    {
        // The generated signer's public key is the only key the update environment registered
        // below trusts.
        using var publisher = UpdateManifestSigner.Generate();
        Assert.True(UpdateSigningKey.TryParse(publisher.PublicKeyPair, out var key));
        var upgradeCode = Guid.NewGuid();
        // The inspector reports the upgrade code and version 2.0.0 that the environment and the
        // manifest expect.
        await AppWorld.RunAsync(async world =>
        {
            ((FixedMsiInspector)world.Service.Get<IMsiInspector>()).Package = new MsiPackageInfo(upgradeCode, "2.0.0", "ZalvaRa");
            await world.Shell.StartAsync(None);
            var banner = world.Shell.Main.Update;
            var notices = new List<UpdateNotification>();
            world.Shell.Tray.NotificationRequested += (_, notice) => notices.Add(notice);
            var api = world.Service.Api;
            var package = "an installer package of version 2.0.0"u8.ToArray();
            var issuedAt = DateTimeOffset.UtcNow.AddHours(-1);
            // The manifest is signed by the publisher, names the URL returned by publishing the
            // MSI with its digest and size, and its times run from an hour ago to two days on.
            api.PublishUpdateFile(UpdateUrls.ManifestFileName(UpdatePlatforms.Windows, UpdateArchitectures.Current(), UpdateChannels.Stable),
                UpdateManifestWriter.Sign(new UpdateManifestContent("2.0.0", UpdatePlatforms.Windows, UpdateArchitectures.Current(),
                    UpdateChannels.Stable, api.PublishUpdateFile("zalvara-2.0.0.msi", package), Convert.ToHexStringLower(SHA256.HashData(package)),
                    package.Length, null, false, issuedAt, issuedAt.AddDays(2), null), publisher));

            // The service's check finds the version; the App hears of it with the state.
            var found = await world.Service.Get<UpdateCoordinator>().CheckNowAsync(None);
            // The App hears of the version once, with a notice and a visible banner.
            await UntilAsync(() => notices.Count == 1);
            Assert.True(banner.IsVisible);
            Assert.Equal((Strings.Update_AvailableTitle, LocalizedFormat.Format(Strings.Update_DetailAt, "2.0.0",
                DisplayFormatter.FormatTimestamp(found.InstallDeadline))), (banner.Title, banner.Detail));
            Assert.Equal(LocalizedFormat.Format(Strings.Update_NotificationAvailable, "2.0.0"), Assert.Single(notices).Message);

            await banner.InstallNowCommand.ExecuteAsync(null);
            // The coordinator's tick is run after the install request, before waiting for the
            // installing state.
            await world.Service.Get<UpdateCoordinator>().TickAsync(None);

            await UntilAsync(() => banner.Title == Strings.Update_InstallingTitle);
            Assert.False(banner.InstallNowCommand.CanExecute(null));
            Assert.Single(((RecordingInstallerLauncher)world.Service.Get<IInstallerLauncher>()).Launched);
            // The installer was launched once, and installing raised no second notice.
            Assert.Single(notices);
        }, services => services.AddSingleton(s => new UpdateEnvironment(UpdatePlatforms.Windows, UpdateArchitectures.Current(),
            SemanticVersion.Parse("1.0.0"), [key], upgradeCode, s.Paths().Logs, Path.GetTempPath(), () => false)));
    }

    [Fact]
    public async Task ANewConfigurationOfTheInstalledKeyIsAppliedOnceThePromptIsAccepted()
    {
        // The organisation supplies the signing key, the device key and the signed configuration
        // packages.
        using var organisation = new ServiceData();
        await AppWorld.RunAsync(async world =>
        {
            // Trust requires a signature by the organisation's key, so its packages are the ones
            // accepted.
            await world.Service.Get<IPolicyStore>().WriteTrustAsync(
                new PolicyTrustDocument { Keys = [organisation.SignerPublicKey], RequireSignature = true }, None);
            var key = InstallKey.Generate();
            // The returned locator is what publishing a new configuration for this key uses later.
            var locator = world.Service.Api.IssueInstallKey(key, StandInKeySource.Edition, organisation.Package());
            await world.Shell.StartAsync(None);
            world.Shell.OpenInstallKey();
            var install = Assert.IsType<InstallKeyViewModel>(world.Shell.CurrentPage);
            install.Entry.Value = key.ToCanonicalString();
            await install.ImportCommand.ExecuteAsync(null);
            Assert.Equal(LocalizedFormat.Format(Strings.Profile_Imported, "Office"), install.ResultText);

            // Serial 8 named Lab is a newer configuration for the same key.
            world.Service.Api.PublishProfile(locator, 8, organisation.Package(serial: 8, name: "Lab"));
            world.Shell.ShowTunnels();
            // The update command becomes available once the App learns of the new configuration.
            await UntilAsync(() => world.Shell.Tunnels.UpdateProfileCommand.CanExecute(null));
            await world.Shell.Tunnels.UpdateProfileCommand.ExecuteAsync(null);
            // Waits for the update flow, including its confirmation prompt, to finish.
            await world.Shell.ProfileUpdate.Completion;

            Assert.Equal(Strings.ProfileUpdate_Title, Assert.Single(world.Confirmations).Title);
            await UntilAsync(() => world.Shell.Tunnels.Items.Any(item => item.Name == "Lab"));
        }, services =>
        {
            // A fixed machine identity is registered for the service.
            services.AddSingleton(new RegistryMachineIdentity("6b1f0d3e-52c4-4a8e-9d37-0f2a4c1e7b95"));
            // The deployment keys are parsed from the organisation's device key PEM.
            services.AddSingleton<Func<IReadOnlyList<DeploymentPrivateKey>>>(
                () => EmbeddedKeys.ParseDeploymentKeys(Encoding.ASCII.GetBytes(organisation.DeviceKeyPem)));
            services.AddSingleton<IInstallKeySource>(s => new StandInKeySource(s.GetRequiredService<ZalvaRa.Stubs.ManagementApiStandIn>()));
        });
    }

    [Fact]
    public Task ALaunchWithConnectConnectsAndASecondOneReachesTheRunningCopy() => AppWorld.RunAsync(async world =>
    {
        var office = await world.AddTunnelAsync();
        // Parsed as a launch with these arguments would be; its tunnel id drives both the first
        // start and the later pipe request.
        var options = StartupOptions.Parse(["--background", "--connect", office.Id]);

        // Starting with a tunnel id connects it before StartAsync returns.
        await world.Shell.StartAsync(options.ConnectTunnelId, None);
        Assert.Equal((ConnectionVisualState.Connected, office.Id), (world.Shell.Main.VisualState, world.Shell.Main.ActiveTunnel));
        await world.Shell.Main.DisconnectAsync(None);

        // The second launch's request, as App.ConnectOnceAsync sends it over the service's pipe.
        await using (var second = await IpcClient.ConnectAsync(world, None))
        {
            // The second launch only sends the connect request to the running copy and closes its
            // client.
            await second.ConnectTunnelAsync(options.ConnectTunnelId!, None);
        }

        // The running copy connects the tunnel asked for by the second launch.
        await UntilAsync(() => world.Shell.Home.VisualState == ConnectionVisualState.Connected);
        Assert.Equal(office.Id, world.Shell.Main.ActiveTunnel);
    });
}
