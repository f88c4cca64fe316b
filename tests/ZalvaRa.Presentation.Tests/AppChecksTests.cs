/*
 * Checks what the App's pages refuse on their own and how they show the service's refusals or its
 * absence. Each test except the resource one runs inside AppWorld.RunAsync, driving view models
 * through the shell and asserting on the shell's current page, the world's client and its
 * clipboard. The editor test shows the split: form errors stop a save before anything reaches the
 * service, while the service's findings come back onto a field and keep the page open. The
 * resource test reads Strings through its ResourceManager for the invariant and French cultures.
 */
using System.Globalization;
using System.Security.Cryptography;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Resources;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.ViewModels;
using static ZalvaRa.Presentation.Tests.AppWorld;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Presentation.Tests;

/// <summary>What the App's pages check, and how they recover when the service refuses or is gone.</summary>
public sealed class AppChecksTests
{
    [Fact]
    public Task ImportPreviewTellsErrorsByLineAndRefusesASignedPackage() => AppWorld.RunAsync(async world =>
    {
        world.Shell.OpenImport();
        // Opening the import page makes it the shell's current page, typed as the import view
        // model.
        var import = Assert.IsType<ImportTunnelViewModel>(world.Shell.CurrentPage);
        import.Name = "Office";

        import.Text = "[Interface]\nPrivateKey = not-a-key\n\n[Peer]\nAllowedIPs = 0.0.0.0/0\n";

        Assert.Null(import.Preview);
        Assert.StartsWith("Line 2:", Assert.Single(import.Errors));
        Assert.False(import.ImportCommand.CanExecute(null));

        // A fresh P-256 key gives a valid recipient, so the sealed envelope is well formed and the
        // refusal comes from its being a deployment package, not from bad input.
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.True(DeploymentPublicKey.TryParse(Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()), out var recipient));
        import.Text = DeploymentEnvelope.Seal("a.b.c", recipient);

        Assert.Contains(Strings.Import_DeploymentPackage, Assert.Single(import.Errors));
        Assert.False(import.ImportCommand.CanExecute(null));
    });

    [Fact]
    public Task InstallKeyTellsABadCharacterAndWaitsForAWholeKey() => AppWorld.RunAsync(async world =>
    {
        world.Shell.OpenInstallKey();
        var install = Assert.IsType<InstallKeyViewModel>(world.Shell.CurrentPage);

        // The ! is outside the key's alphabet, so the character error is shown before the key is
        // complete.
        install.Entry.Value = "ABCDE-FGH!";
        Assert.Equal(Strings.Activation_KeyInvalidCharacter, install.Feedback);
        Assert.False(install.ImportCommand.CanExecute(null));

        // Valid characters clear the feedback, but the key is not yet whole, so import stays
        // disabled.
        install.Entry.Value = "ABCDE-FGHJK";
        Assert.Empty(install.Feedback);
        Assert.False(install.ImportCommand.CanExecute(null));

        // Leaving the page drops the typed key.
        world.Shell.ShowHome();
        Assert.Empty(install.Entry.Value);
    });

    [Fact]
    public Task UnreadablePreferencesFallBackToTheDefaults() => AppWorld.RunAsync(async world =>
    {
        // The preferences folder may not exist yet, so it is created before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(world.Preferences.Path)!);
        await File.WriteAllTextAsync(world.Preferences.Path, "{ not json");

        // Malformed JSON yields the defaults instead of an exception.
        Assert.Equal(UserPreferences.Default, await world.Preferences.LoadAsync());

        // Each field falls back on its own: de is not accepted, so the language becomes System,
        // while the valid dark theme is kept.
        await File.WriteAllTextAsync(world.Preferences.Path, """{"language":"de","theme":"dark"}""");
        var stored = await world.Preferences.LoadAsync();

        Assert.Equal(LanguagePreferences.System, stored.Language);
        Assert.Equal(ThemePreferences.Dark, stored.Theme);
    });

    [Fact]
    public void EveryTextExistsInEnglishAndFrench()
    {
        // Every public string property of Strings counts as a key.
        var keys = typeof(Strings).GetProperties().Where(property => property.PropertyType == typeof(string)).Select(property => property.Name).ToList();
        // The invariant culture reads the neutral resources, which hold the English texts.
        var english = keys.ToDictionary(key => key, key => Strings.ResourceManager.GetString(key, CultureInfo.InvariantCulture));
        var french = keys.ToDictionary(key => key, key => Strings.ResourceManager.GetString(key, CultureInfo.GetCultureInfo(LanguagePreferences.French)));

        // The count must change whenever a key is added or removed.
        Assert.Equal(363, keys.Count);
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(english[key]), key));
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(french[key]), key));
        Assert.Equal("Settings", english["Settings_Title"]);
        Assert.Equal("Paramètres", french["Settings_Title"]);
    }

    [Fact]
    public Task TheEditorRefusesAnEmptyNameItselfAndShowsTheServiceFindingOnTheAddress() => AppWorld.RunAsync(async world =>
    {
        await world.Shell.StartAsync(None);
        // Passing null opens the editor for a new tunnel.
        await world.Shell.OpenEditorAsync(null, None);
        var editor = Assert.IsType<TunnelEditorViewModel>(world.Shell.CurrentPage);
        // A pasted key that is none is told among the form's findings, until a key is made.
        world.Clipboard = "not a key";
        await editor.PasteKeyCommand.ExecuteAsync(null);
        // The invalid pasted key appears as the form's single general error.
        Assert.Equal(LocalizedMessages.Format("Tunnel_KeyInvalid"), Assert.Single(editor.GeneralErrors));
        await editor.GenerateKeyCommand.ExecuteAsync(null);
        Assert.Empty(editor.GeneralErrors);
        editor.ServerPublicKey = Core.Crypto.Curve25519KeyGenerator.Generate().PublicKey.ToBase64String();
        // The octet 300 is out of range, yet the form lets it through; the service reports it, as
        // the second save shows.
        editor.Addresses = "10.8.0.300/32";
        editor.Mtu = "big";

        await editor.SaveCommand.ExecuteAsync(null);

        // The first save stops at the form's own errors, an empty name and a non-numeric MTU, and
        // nothing reaches the service.
        Assert.Single(editor.GetErrors(EditorFields.Name));
        Assert.Equal(Strings.Editor_NumberInvalid, Assert.Single(editor.GetErrors(EditorFields.Mtu)));
        Assert.Empty(await world.Client.ListTunnelsAsync(None));

        editor.Name = "Office";
        // An empty MTU is accepted, which clears every form error.
        editor.Mtu = string.Empty;
        Assert.False(editor.HasErrors);
        await editor.SaveCommand.ExecuteAsync(null);

        // The service's refusal keeps the editor open and puts its finding on the Addresses field.
        Assert.Same(editor, world.Shell.CurrentPage);
        Assert.Single(editor.GetErrors(EditorFields.Addresses));
        Assert.Empty(await world.Client.ListTunnelsAsync(None));
    });

    [Fact]
    public Task AnImportOfATakenNameOffersToReplaceIt() => AppWorld.RunAsync(async world =>
    {
        // The world's tunnel already exists before the shell starts, so the import below clashes
        // with it.
        var office = await world.AddTunnelAsync();
        await world.Shell.StartAsync(None);
        world.Shell.OpenImport();
        var import = Assert.IsType<ImportTunnelViewModel>(world.Shell.CurrentPage);
        world.Clipboard = Conf("10.8.0.9/32");
        await import.PasteCommand.ExecuteAsync(null);
        import.Name = "office";

        await import.ImportCommand.ExecuteAsync(null);

        // The already_exists code from the service is what enables Replace.
        Assert.Equal("already_exists", import.Error?.Code);
        Assert.True(import.ReplaceCommand.CanExecute(null));
        await import.ReplaceCommand.ExecuteAsync(null);
        Assert.Same(world.Shell.Tunnels, world.Shell.CurrentPage);
        // Replace overwrote the existing tunnel under its id instead of adding a second one.
        Assert.Equal(["10.8.0.9/32"], (await world.Client.GetTunnelAsync(office.Id, None)).Addresses);
    });

    [Fact]
    public Task AnUnreachableServiceIsToldThenRetriedUntilItIsBack() => AppWorld.RunAsync(async world =>
    {
        await world.AddTunnelAsync();
        // The service is unreachable before the shell starts.
        world.ServiceDown = true;

        await world.Shell.StartAsync(None);

        var main = world.Shell.Main;
        Assert.Equal(ConnectionVisualState.ServiceUnavailable, main.VisualState);
        Assert.Equal(Strings.Error_ServiceUnavailable_Title, main.Error?.Title);
        // Connecting stays disabled while the service is unavailable.
        Assert.False(main.ToggleConnectionCommand.CanExecute(null));
        world.Shell.ShowTunnels();
        // The tunnels page loads asynchronously, so its error is awaited.
        await UntilAsync(() => world.Shell.Tunnels.Error is not null);
        Assert.Equal(ErrorActionKind.Retry, world.Shell.Tunnels.Error!.ActionKind);

        world.ServiceDown = false;
        // Advancing the world's clock by ReconnectDelay lets the main view model try again, which
        // clears its error.
        world.Time.Advance(MainViewModel.ReconnectDelay);

        await UntilAsync(() => main.IsServiceAvailable);
        Assert.Null(main.Error);
        // The tunnels page keeps its own error after the service is back, until its Retry action
        // runs and reloads the list.
        await world.Shell.Tunnels.Error!.RunActionCommand.ExecuteAsync(null);
        Assert.Null(world.Shell.Tunnels.Error);
        Assert.Equal("Office", Assert.Single(world.Shell.Tunnels.Items).Name);
    });
}
