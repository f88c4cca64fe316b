using System.Globalization;
using System.Security.Cryptography;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.ViewModels;

namespace ZalvaRa.Presentation.Tests;

/// <summary>What the App's pages check on their own, before anything reaches the service.</summary>
public sealed class AppChecksTests
{
    private static AppWorld Offline() => new(_ => throw new InvalidOperationException("The service is not reached here."));

    [Fact]
    public async Task ImportPreviewTellsErrorsByLineAndRefusesASignedPackage()
    {
        await using var world = Offline();
        world.Shell.OpenImport();
        var import = Assert.IsType<ImportTunnelViewModel>(world.Shell.CurrentPage);
        import.Name = "Office";

        import.Text = "[Interface]\nPrivateKey = not-a-key\n\n[Peer]\nAllowedIPs = 0.0.0.0/0\n";

        Assert.Null(import.Preview);
        Assert.StartsWith("Line 2:", Assert.Single(import.Errors));
        Assert.False(import.ImportCommand.CanExecute(null));

        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.True(DeploymentPublicKey.TryParse(Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()), out var recipient));
        import.Text = DeploymentEnvelope.Seal("a.b.c", recipient);

        Assert.Contains(Strings.Import_DeploymentPackage, Assert.Single(import.Errors));
        Assert.False(import.ImportCommand.CanExecute(null));
    }

    [Fact]
    public async Task InstallKeyTellsABadCharacterAndWaitsForAWholeKey()
    {
        await using var world = Offline();
        world.Shell.OpenInstallKey();
        var install = Assert.IsType<InstallKeyViewModel>(world.Shell.CurrentPage);

        install.Entry.Value = "ABCDE-FGH!";
        Assert.Equal(Strings.Activation_KeyInvalidCharacter, install.Feedback);
        Assert.False(install.ImportCommand.CanExecute(null));

        install.Entry.Value = "ABCDE-FGHJK";
        Assert.Empty(install.Feedback);
        Assert.False(install.ImportCommand.CanExecute(null));

        // Leaving the page drops the typed key.
        world.Shell.ShowHome();
        Assert.Empty(install.Entry.Value);
    }

    [Fact]
    public async Task UnreadablePreferencesFallBackToTheDefaults()
    {
        await using var world = Offline();
        await File.WriteAllTextAsync(world.Preferences.Path, "{ not json");

        Assert.Equal(UserPreferences.Default, await world.Preferences.LoadAsync());

        await File.WriteAllTextAsync(world.Preferences.Path, """{"language":"de","theme":"dark"}""");
        var stored = await world.Preferences.LoadAsync();

        Assert.Equal(LanguagePreferences.System, stored.Language);
        Assert.Equal(ThemePreferences.Dark, stored.Theme);
    }

    [Fact]
    public void EveryTextExistsInEnglishAndFrench()
    {
        var keys = typeof(Strings).GetProperties().Where(property => property.PropertyType == typeof(string)).Select(property => property.Name).ToList();
        var english = keys.ToDictionary(key => key, key => Strings.ResourceManager.GetString(key, CultureInfo.InvariantCulture));
        var french = keys.ToDictionary(key => key, key => Strings.ResourceManager.GetString(key, CultureInfo.GetCultureInfo(LanguagePreferences.French)));

        Assert.Equal(363, keys.Count);
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(english[key]), key));
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(french[key]), key));
        Assert.Equal("Settings", english["Settings_Title"]);
        Assert.Equal("Paramètres", french["Settings_Title"]);
    }
}
