using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.ViewModels;
using static ZalvaRa.Packaging.Tests.PackagerWorld;

namespace ZalvaRa.Packaging.Tests;

/// <summary>Each job of the Packager through its shell and pages, on the management API stand-in.</summary>
public sealed class PackagerJobsTests
{
    private static string Text(string key, params object[] arguments) => PackagerText.Format(key, null, arguments);

    [Fact]
    public async Task EnrolmentWithACodeTheServerIssuedRefusesAWrongPinThenSignsIn()
    {
        using var world = new PackagerWorld();
        var shell = world.NewShell();
        shell.Start();
        var enrolment = shell.Connection.Enrollment;
        Assert.Same(enrolment, shell.Connection.CurrentStep);

        enrolment.Code.Set(world.Api.IssueCode(Account, Account, Tenant, "VpnTenantAdmin"));
        await enrolment.ContinueCommand.ExecuteAsync(null);
        string pin = world.Api.Mailbox.Single(mail => mail.Email == Account).Pin;
        enrolment.Pin.Set(pin == "000000" ? "111111" : "000000");
        await enrolment.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(Text("Enroll_PinAttemptsLeft", 2), enrolment.Error);

        enrolment.Pin.Set(pin);
        await enrolment.ConfirmCommand.ExecuteAsync(null);
        Assert.True(enrolment.IsProtectStep);
        Lock(enrolment.Lock, LocalLockMode.Password);
        enrolment.ProtectCommand.Execute(null);
        await SettleAsync(shell.Connection.SignIn.SignInCommand);

        Assert.True(shell.Session.IsSignedIn);
        Assert.Equal(Tenant, shell.Session.Tenants.HeaderValue);
        Assert.Same(shell.Access, shell.CurrentPage);
        // The first sign-in proved the new enrolment, which is now the current one.
        Assert.NotNull(world.Current);
        Assert.Null(world.Pending);
    }

    [Fact]
    public async Task UnlockCountsAWrongPinThenOpensAndSignsIn()
    {
        using var world = new PackagerWorld();
        await world.EnrolAsync(mode: LocalLockMode.Pin);

        var shell = world.NewShell();
        shell.Start();
        var unlock = shell.Connection.Unlock;
        Assert.Same(unlock, shell.Connection.CurrentStep);
        unlock.Pin.Set("999999");
        unlock.UnlockCommand.Execute(null);
        Assert.Equal(Text("Unlock_AttemptsLeft", 4), unlock.Error);
        Assert.Equal(1, world.Failures);

        unlock.Pin.Set(LockPin);
        unlock.UnlockCommand.Execute(null);
        await SettleAsync(shell.Connection.SignIn.SignInCommand);
        Assert.True(shell.Session.IsSignedIn);
        Assert.Equal(0, world.Failures);
    }

    [Fact]
    public async Task SignInAskedForATotpSignsInWithTheAuthenticatorCode()
    {
        using var world = new PackagerWorld();
        world.Api.AddAccount(Account, "VpnOperator", null, true, Tenant);
        var shell = await world.EnrolAsync();
        var signIn = shell.Connection.SignIn;
        Assert.False(shell.Session.IsSignedIn);
        Assert.True(signIn.NeedsTotp);
        Assert.Equal(Text("ApiError_amf_requise"), signIn.Error);

        signIn.Totp.Set(world.Api.TotpCode(Account));
        await signIn.SignInCommand.ExecuteAsync(null);
        Assert.True(shell.Session.IsSignedIn);
    }

    [Fact]
    public async Task AccessIsCreatedListedSuspendedAndRevoked()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        await CreateAccessAsync(shell);
        Assert.True(shell.NewAccess.Secret.HasValue);

        await shell.Access.LoadCommand.ExecuteAsync(null);
        var item = Assert.Single(shell.Access.VisibleItems);
        Assert.Equal("ana@acme.test", item.Upn);
        shell.Access.OpenActionsCommand.Execute(item);
        Assert.Same(shell.Actions, shell.CurrentPage);

        await shell.Actions.SuspendCommand.ExecuteAsync(null);
        Assert.True(shell.Access.All.Single().IsSuspended);
        await shell.Actions.RevokeCommand.ExecuteAsync(null);
        Assert.True(shell.Access.All.Single().IsRevoked);
        Assert.True(world.Confirmations[^1].IsDestructive);
        Assert.False(shell.Actions.SuspendCommand.CanExecute(null));
    }

    [Fact]
    public async Task ANewInstallKeyIsShownOnce()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        await CreateAccessAsync(shell);
        await ShowAsync(shell, shell.Access);
        shell.Access.OpenActionsCommand.Execute(shell.Access.All.Single());

        await shell.Actions.NewInstallKeyCommand.ExecuteAsync(null);
        var field = shell.Actions.Secret.Field!;
        Assert.Equal(Text("Secret_Mask"), field.DisplayText);
        field.ToggleRevealCommand.Execute(null);
        Assert.True(InstallKey.TryParse(field.DisplayText, out _));
        await field.CopyCommand.ExecuteAsync(null);
        Assert.Equal(field.DisplayText, world.Clipboard);
        // The list keeps the record without its secret, and leaving the page drops the key.
        Assert.Null(shell.Access.All.Single().Record.InstallKey);
        shell.NavigateCommand.Execute(shell.Access);
        Assert.False(shell.Actions.Secret.HasValue);
    }

    [Fact]
    public async Task AConfiguratorCodeIsIssuedThenRevokedAndNoLongerEnrols()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        await ShowAsync(shell, shell.Codes, shell.Codes.LoadCommand);
        shell.Codes.NewCodeCommand.Execute(null);
        var editor = shell.Codes.CodeEditor!;
        (editor.Application, editor.Account, editor.Email) = ("ZalvaRa", "new@acme.test", "new@acme.test");
        await shell.Codes.IssueCodeCommand.ExecuteAsync(null);

        var field = shell.Codes.Secret.Field!;
        field.ToggleRevealCommand.Execute(null);
        string code = field.DisplayText;
        Assert.True(EnrollmentCode.TryParse(code, out _));
        var issued = shell.Codes.ConfiguratorCodes[0];
        Assert.Equal(Text("Codes_State_en_attente"), issued.State);

        await ((IAsyncRelayCommand)issued.Actions.Single().Command).ExecuteAsync(null);
        Assert.Equal(Text("Codes_State_revoque"), shell.Codes.ConfiguratorCodes[0].State);

        var enrolment = shell.Connection.Enrollment;
        enrolment.Code.Set(code);
        await enrolment.ContinueCommand.ExecuteAsync(null);
        Assert.Equal(Text("ApiError_code_invalide", "ZalvaRa"), enrolment.Error);
    }

    [Fact]
    public async Task AnApiKeyIsRotatedWithAnOverlapAndItsNewSecretShown()
    {
        using var world = new PackagerWorld();
        world.Api.AddAccount("root@acme.test", "VpnAdmin", "admin password");
        var shell = await world.EnrolAsync("root@acme.test", "VpnAdmin", password: "admin password");
        Assert.True(shell.Session.IsSignedIn);
        await ShowAsync(shell, shell.Codes, shell.Codes.LoadCommand);

        var key = Assert.Single(shell.Codes.ApiClients.Items);
        Assert.Equal(Text("Codes_KeyActive"), key.State);
        await ((IAsyncRelayCommand)key.Actions.First(action => !action.IsDestructive).Command).ExecuteAsync(null);

        var rotated = Assert.Single(shell.Codes.ApiClients.Items);
        Assert.StartsWith(Text("Codes_KeyOverlap", string.Empty), rotated.State);
        var field = shell.Codes.Secret.Field!;
        field.ToggleRevealCommand.Execute(null);
        Assert.StartsWith("vpnk_", field.DisplayText);
    }

    [Fact]
    public async Task AProfileIsCreatedThenDeleted()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        var profiles = shell.Profiles;
        await ShowAsync(shell, profiles, profiles.LoadCommand);

        profiles.NewCommand.Execute(null);
        (profiles.Editor!.Name, profiles.Editor.First, profiles.Editor.Last) = ("Remote", "1000", "1999");
        profiles.Editor.Destinations.Single().IsChecked = true;
        await profiles.SaveCommand.ExecuteAsync(null);
        var remote = profiles.Items.Single(item => item.Name == "Remote");
        Assert.Equal(new[] { "intranet" }, remote.Profile.Destinations!);

        await profiles.DeleteCommand.ExecuteAsync(remote);
        await profiles.LoadCommand.ExecuteAsync(null);
        Assert.DoesNotContain(profiles.Items, item => item.Name == "Remote");
    }

    [Fact]
    public async Task TheTunnelNameIsSetAndAnInvalidOneRefused()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        var page = shell.TunnelName;
        await ShowAsync(shell, page, page.LoadCommand);
        Assert.True(page.IsDefault);

        page.Name = "Acme VPN";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Acme VPN", page.Current!.TunnelDisplayName);
        Assert.False(page.IsDefault);

        page.Name = "Acme\u0007VPN";
        Assert.Equal(Text("TunnelName_Invalid"), page.Problem);
        Assert.False(page.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task ForgettingTheDeviceRemovesItsEnrolmentAndGoesBackToEnrolment()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        await ShowAsync(shell, shell.Settings);

        await shell.Settings.ForgetCommand.ExecuteAsync(null);
        Assert.Null(world.Current);
        Assert.Null(world.Certificate);
        Assert.False(shell.Session.IsSignedIn);
        Assert.Same(shell.Connection, shell.CurrentPage);
        Assert.Same(shell.Connection.Enrollment, shell.Connection.CurrentStep);
    }

    [Fact]
    public async Task ARateLimitedClaimBlocksTheEnrolmentForTheTimeTheServerAsks()
    {
        using var world = new PackagerWorld();
        var shell = world.NewShell();
        shell.Start();
        var enrolment = shell.Connection.Enrollment;
        enrolment.Code.Set(world.Api.IssueCode(Account, Account, Tenant, "VpnOperator"));
        await enrolment.ContinueCommand.ExecuteAsync(null);
        for (int resend = 0; resend < 3; resend++)
        {
            world.Time.Advance(EnrollmentViewModel.ResendDelay);
            await enrolment.ResendCommand.ExecuteAsync(null);
        }

        Assert.Equal(Text("ApiError_trop_de_tentatives", Text("Common_Seconds", 60)), enrolment.Error);
        Assert.False(enrolment.ResendCommand.CanExecute(null));
        world.Time.Advance(TimeSpan.FromSeconds(60));
        Assert.True(enrolment.ResendCommand.CanExecute(null));
    }

    [Fact]
    public async Task ARefusalByTheServerIsShownAndClosesTheFeature()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        world.Api.SetRole(Account, "VpnReader");

        await CreateAccessAsync(shell);
        Assert.Equal(Text("ApiError_acces_refuse", "ZalvaRa"), shell.NewAccess.Error);
        Assert.Equal(Text("Capability_RefusedByServer"), shell.NewAccess.OperateReason);
        Assert.False(shell.NewAccess.CreateCommand.CanExecute(null));
    }

    [Fact]
    public async Task ASessionTheServerEndedReadsAsSignedOut()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        world.Api.EndSessions();

        await shell.Access.LoadCommand.ExecuteAsync(null);
        Assert.Equal(Text("ApiError_SignedOut"), shell.Access.Error);
        Assert.False(shell.Session.IsSignedIn);
    }

    [Fact]
    public async Task ANetworkFailureIsShownAndRetried()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        world.NetworkDown = true;

        await shell.Access.LoadCommand.ExecuteAsync(null);
        Assert.Equal(Text("ApiError_Network"), shell.Access.Error);
        world.NetworkDown = false;
        await shell.Access.RetryCommand.ExecuteAsync(null);
        Assert.Null(shell.Access.Error);
        Assert.True(shell.Access.IsLoaded);
    }

    /// <summary>Fills the new-access form for a directory account on a Windows device and creates it.</summary>
    private static async Task CreateAccessAsync(PackagerShellViewModel shell)
    {
        var form = shell.NewAccess;
        await ShowAsync(shell, form, form.LoadProfilesCommand);
        (form.Upn, form.ObjectGuid, form.Device, form.Profile) = ("ana@acme.test", Guid.NewGuid().ToString(), "ANA-01", "Standard");
        await form.CreateCommand.ExecuteAsync(null);
    }
}
