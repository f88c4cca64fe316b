using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Core.Policy;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Presentation.ViewModels;
using static ZalvaRa.Presentation.Tests.AppWorld;

namespace ZalvaRa.Presentation.Tests;

/// <summary>Each job of the App through its view model, on the service over its pipe.</summary>
public sealed class AppJobsTests
{
    [Fact]
    public Task HomeConnectsAndDisconnectsTheChosenTunnel() => AppWorld.RunAsync(async world =>
    {
        var office = await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        var home = world.Shell.Home;
        Assert.Equal("Office", home.SiteName);

        await home.ToggleConnectionCommand.ExecuteAsync(null);
        await UntilAsync(() => home.VisualState == ConnectionVisualState.Connected && !home.IsTransitioning);
        Assert.Equal(office.Id, world.Shell.Main.ActiveTunnel);
        Assert.Equal(Strings.Main_Disconnect, home.PowerButtonText);
        Assert.True(Assert.Single(world.Shell.Tunnels.Items).IsActive);

        await home.ToggleConnectionCommand.ExecuteAsync(null);
        await UntilAsync(() => home.VisualState == ConnectionVisualState.Disconnected);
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
        world.File = new PickedFile("Office.conf", Conf());

        await import.BrowseCommand.ExecuteAsync(null);
        Assert.Equal("Office", import.Name);
        Assert.Equal(LocalizedFormat.Format(Strings.Import_SourceLine, "Office.conf"), import.SourceText);
        Assert.Equal(("10.8.0.2/32", "vpn.example.org:51820", 1), (import.Preview!.Addresses, import.Preview.Endpoint, import.Preview.ServerCount));

        var preview = import.Preview;

        await import.ImportCommand.ExecuteAsync(null);
        Assert.Same(world.Shell.Tunnels, world.Shell.CurrentPage);
        await UntilAsync(() => world.Shell.Tunnels.Items.Count == 1);
        var row = world.Shell.Tunnels.Items.Single();
        Assert.Equal("Office", row.Name);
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
        world.Answer = false;

        await row.DeleteCommand.ExecuteAsync(null);
        Assert.Single(await world.Client.ListTunnelsAsync(None));

        world.Answer = true;
        await row.DeleteCommand.ExecuteAsync(null);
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
        Assert.Equal(Strings.Editor_PrivateKeyNone, editor.PrivateKeyStatus);

        await editor.GenerateKeyCommand.ExecuteAsync(null);
        editor.Name = "Office";
        editor.Addresses = "10.8.0.2/32";
        editor.ServerPublicKey = Core.Crypto.Curve25519KeyGenerator.Generate().PublicKey.ToBase64String();
        editor.Endpoint = "vpn.example.org:51820";
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.Same(world.Shell.Tunnels, world.Shell.CurrentPage);
        var created = Assert.Single(await world.Client.ListTunnelsAsync(None));
        var stored = await world.Client.GetTunnelAsync(created.Id, None);
        Assert.Equal(editor.PublicKey, stored.PublicKey);
        Assert.Equal(["0.0.0.0/0", "::/0"], stored.Peers.Single().AllowedIps);

        await UntilAsync(() => world.Shell.Tunnels.Items.Count == 1);
        await world.Shell.Tunnels.Items.Single().EditCommand.ExecuteAsync(null);
        editor = Assert.IsType<TunnelEditorViewModel>(world.Shell.CurrentPage);
        Assert.Equal(("Office", "10.8.0.2/32", Strings.Editor_SecretStored), (editor.Name, editor.Addresses, editor.PrivateKeyStatus));
        editor.Name = "Head office";
        editor.RoutesAllTraffic = false;
        editor.AllowedIps = "10.8.0.0/24, 10.9.0.0/24";
        await editor.GenerateKeyCommand.ExecuteAsync(null);
        Assert.Equal(Strings.Editor_ReplacePrivateKeyTitle, Assert.Single(world.Confirmations).Title);
        await editor.SaveCommand.ExecuteAsync(null);

        var saved = await world.Client.GetTunnelAsync(created.Id, None);
        Assert.Equal(("Head office", editor.PublicKey), (saved.DisplayName, saved.PublicKey));
        Assert.NotEqual(stored.PublicKey, saved.PublicKey);
        Assert.Equal(["10.8.0.0/24", "10.9.0.0/24"], saved.Peers.Single().AllowedIps);
    });

    [Fact]
    public Task AnInstallKeyTheServerDoesNotKnowIsRefusedWithItsMessage() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        world.Shell.OpenInstallKey();
        var install = Assert.IsType<InstallKeyViewModel>(world.Shell.CurrentPage);

        install.Entry.Value = InstallKey.Generate().ToCanonicalString();
        await install.ImportCommand.ExecuteAsync(null);

        Assert.True(install.IsResultError);
        Assert.Equal(Strings.Profile_Unavailable, install.ResultText);
        Assert.NotEmpty(install.Entry.Value);
    });

    [Fact]
    public Task TheJournalShowsTheSessionAndFiltersIt() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);
        await world.Shell.Main.ToggleConnectionCommand.ExecuteAsync(null);
        world.Shell.ShowJournal();
        var journal = world.Shell.Journal;
        await UntilAsync(() => journal.Entries.Count(entry => entry.IsConnection) == 2);
        Assert.Contains(journal.Entries, entry => entry.Message == LocalizedFormat.Format(Strings.Journal_Connected, "Office"));

        journal.Filter = JournalFilter.Errors;

        Assert.True(journal.IsEmpty);
        Assert.Equal(Strings.Journal_EmptyFiltered, journal.EmptyText);
        journal.Filter = JournalFilter.Connections;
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
        settings.Language = "fr-CA";
        await UntilAsync(() => world.Shell.Tray.Preferences.Language == "fr-CA");
        Assert.True(settings.IsRestartNeeded);
        Assert.Equal(world.Shell.Tray.Preferences, await world.Preferences.LoadAsync());
        settings.AutoConnect = true;
        await UntilAsync(() => !settings.IsSaving);
        Assert.True((await world.Client.GetSettingsAsync(None)).AutoConnect);

        await File.WriteAllBytesAsync(world.Service.Paths.PlainPolicyFile, TunnelPolicyParser.Serialize(TunnelPolicy.Default with
        {
            Installation = InstallationPolicy.Empty with { Autostart = new InstallOption(false, true) },
        }));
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
        Assert.False(support.SendCommand.CanExecute(null));

        support.Consent = true;
        support.Message = "The tunnel drops every hour.";
        await support.SendCommand.ExecuteAsync(null);

        var upload = Assert.Single(world.Service.Api.DiagnosticUploads);
        Assert.Equal(upload.Reference, support.Reference);
        Assert.Equal(LocalizedFormat.Format(Strings.Diag_Sent, upload.Reference), support.ResultText);
        Assert.False(support.Consent);
        await support.CopyReferenceCommand.ExecuteAsync(null);
        Assert.Equal(upload.Reference, world.Clipboard);
    });
}
