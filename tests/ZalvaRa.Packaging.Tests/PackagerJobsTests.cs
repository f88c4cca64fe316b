/*
 * Drives the Packager's view models end to end. Each test builds a PackagerWorld, which is
 * imported statically along with Account, Tenant, LockPin, Lock, ShowAsync and SettleAsync. The
 * test then starts or enrols a shell, runs commands as the window would, and checks the current
 * page or step, the text shown and the world's recorded state. Expected text is formatted from the
 * same resource keys, so the assertions follow the resources rather than fixed wording. The world
 * holds the clock, the clipboard, the confirmations, the failure count and the current and pending
 * enrolment.
 */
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
    /// <summary>
    /// Formats a resource key through PackagerText, with the same arguments the view model would
    /// pass.
    /// </summary>
    private static string Text(string key, params object[] arguments) => PackagerText.Format(key, null, arguments);

    [Fact]
    public async Task EnrolmentWithACodeTheServerIssuedRefusesAWrongPinThenSignsIn()
    {
        using var world = new PackagerWorld();
        var shell = world.NewShell();
        shell.Start();
        var enrolment = shell.Connection.Enrollment;
        // A fresh world has no enrolment, so the connection page opens on the enrolment step.
        Assert.Same(enrolment, shell.Connection.CurrentStep);

        // The server issues a code for Account in Tenant; its mailbox then holds the PIN sent to
        // that address.
        enrolment.Code.Set(world.Api.IssueCode(Account, Account, Tenant, "VpnTenantAdmin"));
        await enrolment.ContinueCommand.ExecuteAsync(null);
        string pin = world.Api.Mailbox.Single(mail => mail.Email == Account).Pin;
        // Picks a PIN that surely differs from the real one: if the real PIN is 000000 the test
        // sends 111111, and otherwise 000000.
        enrolment.Pin.Set(pin == "000000" ? "111111" : "000000");
        await enrolment.ConfirmCommand.ExecuteAsync(null);
        // After one wrong PIN, 2 attempts remain.
        Assert.Equal(Text("Enroll_PinAttemptsLeft", 2), enrolment.Error);

        enrolment.Pin.Set(pin);
        await enrolment.ConfirmCommand.ExecuteAsync(null);
        // A correct PIN moves enrolment on to the step that protects the device with a local lock.
        Assert.True(enrolment.IsProtectStep);
        Lock(enrolment.Lock, LocalLockMode.Password);
        enrolment.ProtectCommand.Execute(null);
        // Protecting the device sets sign-in going; the test waits on the sign-in command before
        // checking the session.
        await SettleAsync(shell.Connection.SignIn.SignInCommand);

        Assert.True(shell.Session.IsSignedIn);
        Assert.Equal(Tenant, shell.Session.Tenants.HeaderValue);
        // Signing in sets the tenant header and lands on the access list.
        Assert.Same(shell.Access, shell.CurrentPage);
        // The first sign-in proved the new enrolment, which is now the current one.
        Assert.NotNull(world.Current);
        // No enrolment is left pending after the first sign-in.
        Assert.Null(world.Pending);
    }

    [Fact]
    public async Task UnlockCountsAWrongPinThenOpensAndSignsIn()
    {
        using var world = new PackagerWorld();
        // An enrolment locked by PIN already exists, so a new shell opens on the unlock step.
        await world.EnrolAsync(mode: LocalLockMode.Pin);

        var shell = world.NewShell();
        shell.Start();
        var unlock = shell.Connection.Unlock;
        Assert.Same(unlock, shell.Connection.CurrentStep);
        unlock.Pin.Set("999999");
        unlock.UnlockCommand.Execute(null);
        // One wrong PIN leaves 4 attempts, and the world records the failure.
        Assert.Equal(Text("Unlock_AttemptsLeft", 4), unlock.Error);
        Assert.Equal(1, world.Failures);

        unlock.Pin.Set(LockPin);
        unlock.UnlockCommand.Execute(null);
        await SettleAsync(shell.Connection.SignIn.SignInCommand);
        Assert.True(shell.Session.IsSignedIn);
        // A correct unlock resets the stored failure count to 0.
        Assert.Equal(0, world.Failures);
    }

    [Fact]
    public async Task SignInAskedForATotpSignsInWithTheAuthenticatorCode()
    {
        using var world = new PackagerWorld();
        // The account is added so that sign-in asks for TOTP. Enrolment completes, but the session
        // stays signed out with NeedsTotp set.
        world.Api.AddAccount(Account, "VpnOperator", null, true, Tenant);
        var shell = await world.EnrolAsync();
        var signIn = shell.Connection.SignIn;
        Assert.False(shell.Session.IsSignedIn);
        Assert.True(signIn.NeedsTotp);
        Assert.Equal(Text("ApiError_amf_requise"), signIn.Error);

        // The code comes from the server's current TOTP for the account.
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
        // Creating an access leaves its one-time secret shown on the form.
        Assert.True(shell.NewAccess.Secret.HasValue);

        await shell.Access.LoadCommand.ExecuteAsync(null);
        var item = Assert.Single(shell.Access.VisibleItems);
        Assert.Equal("ana@acme.test", item.Upn);
        // Opening an item's actions navigates to the actions page for that item.
        shell.Access.OpenActionsCommand.Execute(item);
        Assert.Same(shell.Actions, shell.CurrentPage);

        await shell.Actions.SuspendCommand.ExecuteAsync(null);
        Assert.True(shell.Access.All.Single().IsSuspended);
        await shell.Actions.RevokeCommand.ExecuteAsync(null);
        Assert.True(shell.Access.All.Single().IsRevoked);
        // The last confirmation asked, the one for revoking, is marked destructive.
        Assert.True(world.Confirmations[^1].IsDestructive);
        // A revoked access can no longer be suspended.
        Assert.False(shell.Actions.SuspendCommand.CanExecute(null));
    }

    [Fact]
    public async Task AGlobalAdministratorChoosesItsTenantAndConfirmsAChange()
    {
        using var world = new PackagerWorld();
        world.Api.AddTenant("globex", "Globex");
        world.Api.AddAccount("root@acme.test", "VpnAdmin", "admin password");
        // A global administrator signs in with no tenant chosen, so the shell stays on the
        // connection page and asks for one.
        var shell = await world.EnrolAsync("root@acme.test", "VpnAdmin", password: "admin password");
        var tenants = shell.Connection.Tenants;
        Assert.True(shell.Session.IsSignedIn);
        Assert.Same(shell.Connection, shell.CurrentPage);
        Assert.Equal(Text("Tenant_Choose"), tenants.Message);

        tenants.Selected = tenants.Options.Single(option => option.Tenant.Id == Tenant);
        await tenants.ChooseCommand.ExecuteAsync(null);
        Assert.Equal(Tenant, shell.Session.Tenants.HeaderValue);
        Assert.Same(shell.Access, shell.CurrentPage);
        await SettleAsync(shell.Access.LoadCommand);
        await CreateAccessAsync(shell);
        // The first choice of tenant needs no confirmation.
        Assert.Empty(world.Confirmations);

        // Another tenant is confirmed first; the accesses then shown are that tenant's.
        shell.NavigateCommand.Execute(shell.Connection);
        tenants.Selected = tenants.Options.Single(option => option.Tenant.Id == "globex");
        await tenants.ChooseCommand.ExecuteAsync(null);
        // Changing to another tenant asks exactly one confirmation.
        Assert.Equal(Text("Tenant_ChangeConfirm"), Assert.Single(world.Confirmations).Message);
        Assert.Equal("globex", shell.Session.Tenants.HeaderValue);
        Assert.Same(shell.Access, shell.CurrentPage);
        await SettleAsync(shell.Access.LoadCommand);
        // The new tenant has no accesses; the one created earlier belongs to the first tenant.
        Assert.True(shell.Access.IsEmpty);
    }

    [Fact]
    public async Task ARevokedApiKeyIsRefusedAtTheNextSignInAndTheAccountClosed()
    {
        using var world = new PackagerWorld();
        world.Api.AddAccount("root@acme.test", "VpnAdmin", "admin password");
        var shell = await world.EnrolAsync("root@acme.test", "VpnAdmin", password: "admin password");
        await ShowAsync(shell, shell.Codes, shell.Codes.LoadCommand);
        var ownKey = Assert.Single(shell.Codes.ApiClients.Items);
        // The account's only API client is its own key; its destructive action, awaited through
        // the async command, removes it.
        await ((IAsyncRelayCommand)ownKey.Actions.Single(action => action.IsDestructive).Command).ExecuteAsync(null);

        await shell.Connection.SignOutCommand.ExecuteAsync(null);
        Assert.False(shell.Session.IsSignedIn);
        Assert.Same(shell.Connection, shell.CurrentPage);
        var signIn = shell.Connection.SignIn;
        Assert.Same(signIn, shell.Connection.CurrentStep);

        signIn.Password.Set("admin password");
        await signIn.SignInCommand.ExecuteAsync(null);
        // The key is refused at the next sign-in, so the world's current enrolment is cleared.
        Assert.Null(world.Current);
        // The operator is sent back to the enrolment step, with the server's error shown there.
        Assert.Same(shell.Connection.Enrollment, shell.Connection.CurrentStep);
        Assert.Equal(Text("ApiError_cle_api_invalide", "ZalvaRa"), shell.Connection.Enrollment.Error);
    }

    [Fact]
    public async Task TheAccessListSearchesFiltersByProfileAndKeepsItsCardView()
    {
        using var world = new PackagerWorld();
        world.Api.AddProfile(Tenant, "Remote", 1000, 1999);
        var shell = await world.EnrolAsync();
        await CreateAccessAsync(shell);
        await CreateAccessAsync(shell, "bob@acme.test", "BOB-01", "Remote");

        // The window's search box looks the accesses up on the server.
        shell.SearchText = " bob ";
        // The search text is padded with spaces, and only the matching access is found.
        shell.SearchCommand.Execute(null);
        await SettleAsync(shell.Access.LoadCommand);
        Assert.Same(shell.Access, shell.CurrentPage);
        Assert.Equal("bob@acme.test", Assert.Single(shell.Access.VisibleItems).Upn);

        // A chip keeps its records; the counts are of all of them.
        shell.Access.SearchText = string.Empty;
        await shell.Access.LoadCommand.ExecuteAsync(null);
        // Chip keys combine a kind and a value, here "profile:Remote".
        shell.Access.FilterChips.Single(chip => chip.Key == "profile:Remote").ChooseCommand.Execute(null);
        Assert.Equal("BOB-01", Assert.Single(shell.Access.VisibleItems).Device);
        Assert.Equal(2, shell.Access.FilterChips[0].Count);
        shell.Access.ShowAllCommand.Execute(null);
        Assert.Equal(2, shell.Access.VisibleItems.Count);

        // The cards stay chosen at the next start.
        shell.Access.IsCardView = true;
        // A new shell built on the same world reads the saved card-view choice.
        Assert.True(world.NewShell().Access.IsCardView);
    }

    [Fact]
    public async Task TheOtherAccessActionsRelinkPublishWelcomeResumeRevokeAllAndPurge()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        Guid ana = Guid.NewGuid();
        // The same account GUID is passed for all three devices, so they belong to one user. The
        // third device is not Windows.
        await CreateAccessAsync(shell, account: ana);
        await CreateAccessAsync(shell, device: "ANA-02", account: ana);
        await CreateAccessAsync(shell, device: "ANA-PHONE", account: ana, windows: false);
        // The secret now shown belongs to the last access created, the non-Windows device, so the
        // relink below can be compared with it.
        string link = Revealed(shell.NewAccess.Secret);
        var actions = shell.Actions;
        // Looks the item up again on each call, so every assertion reads the list's current
        // record.
        AccessItemViewModel Item(string device) => shell.Access.All.Single(item => item.Record.Device == device);

        // A device that is not Windows gets a new link, and is never published.
        shell.Access.OpenActionsCommand.Execute(Item("ANA-PHONE"));
        Assert.False(actions.PublishCommand.CanExecute(null));
        await actions.RelinkCommand.ExecuteAsync(null);
        Assert.NotEqual(link, Revealed(actions.Secret));

        shell.Access.OpenActionsCommand.Execute(Item("ANA-01"));
        await actions.PublishCommand.ExecuteAsync(null);
        // The first publish of an access gives it serial 1.
        Assert.Equal(1, Item("ANA-01").Record.Serial);
        actions.Welcome.FirstName = "Ana";
        await actions.SaveWelcomeCommand.ExecuteAsync(null);
        Assert.Equal("Ana", Item("ANA-01").Record.Welcome!.FirstName);
        await actions.ClearWelcomeCommand.ExecuteAsync(null);
        Assert.Null(Item("ANA-01").Record.Welcome);
        await actions.SuspendCommand.ExecuteAsync(null);
        Assert.True(Item("ANA-01").IsSuspended);
        await actions.ResumeCommand.ExecuteAsync(null);
        // Resuming returns the status to "active".
        Assert.Equal("active", Item("ANA-01").Record.Status);

        // Every device of the user, after a preview that names them; a revoked one can then be purged.
        await actions.RevokeAllCommand.ExecuteAsync(null);
        // The preview names the user and the count of 3 devices; StartsWith allows text that
        // follows.
        Assert.StartsWith(Text("Action_RevokeAllPreview", "ana@acme.test", 3), world.Confirmations[^1].Message);
        Assert.Equal(Text("Action_RevokedAll", 3), actions.Status);
        Assert.All(shell.Access.All, item => Assert.True(item.IsRevoked));
        await actions.PurgeCommand.ExecuteAsync(null);
        // Only revoked accesses can be purged, which is why revoke-all comes first.
        Assert.DoesNotContain(shell.Access.All, item => item.Record.Device == "ANA-01");
    }

    [Fact]
    public async Task ANewAccessIsFilledFromTheDirectoryPickerAndCreatedUnderTheChosenProfile()
    {
        using var world = new PackagerWorld();
        var (carl, sales) = (Guid.NewGuid(), Guid.NewGuid());
        world.Api.AddDirectoryUnit(sales, "Sales");
        world.Api.AddDirectoryUser(carl, "carl@acme.test", "Carl Olsen", "carl.olsen", sales);
        world.Api.AddProfile(Tenant, "Remote", 1000, 1999);
        var shell = await world.EnrolAsync();
        // The world runs this script in place of the picker dialog. The script returns whether
        // something was chosen.
        world.Picking = async picker =>
        {
            // The tree lists a unit's users; a search finds them by name.
            await picker.LoadRootsCommand.ExecuteAsync(null);
            await picker.ShowUnitCommand.ExecuteAsync(Assert.Single(picker.Roots));
            Assert.Equal("carl@acme.test", Assert.Single(picker.Items).Upn);
            picker.Query = "olsen";
            await picker.SearchCommand.ExecuteAsync(null);
            await picker.ChooseCommand.ExecuteAsync(null);
            // Reports whether the picker ended with a chosen entry.
            return picker.Chosen is not null;
        };

        var form = shell.NewAccess;
        await ShowAsync(shell, form, form.LoadProfilesCommand);
        await form.ChooseFromDirectoryCommand.ExecuteAsync(null);
        // The form takes the directory entry's UPN and object GUID. The device is built from the
        // entry's account name in upper case with -01 appended.
        Assert.Equal(("carl@acme.test", carl.ToString(), "CARL.OLSEN-01"), (form.Upn, form.ObjectGuid, form.Device));
        Assert.Contains("Remote", form.Profiles);
        form.Profile = "Remote";
        await form.CreateCommand.ExecuteAsync(null);

        // The one-time secret for the new access parses as an install key.
        Assert.True(InstallKey.TryParse(Revealed(form.Secret), out _));
        var created = Assert.Single(shell.Access.All);
        Assert.Equal(("carl@acme.test", "Remote"), (created.Upn, created.Profile));
    }

    [Fact]
    public async Task TheDirectoryPickerRefusesADisabledAccount()
    {
        using var world = new PackagerWorld();
        world.Api.AddDirectoryUser(Guid.NewGuid(), "dora@acme.test", "Dora Lind", "dora.lind", enabled: false);
        var shell = await world.EnrolAsync();
        string? refusal = null;
        world.Picking = async picker =>
        {
            picker.Query = "dora";
            await picker.SearchCommand.ExecuteAsync(null);
            // A disabled account cannot be chosen.
            Assert.False(picker.ChooseCommand.CanExecute(null));
            // The command is run anyway, so the picker's own refusal text can be read.
            await picker.ChooseCommand.ExecuteAsync(null);
            refusal = picker.ErrorText;
            return picker.Chosen is not null;
        };

        var form = shell.NewAccess;
        await ShowAsync(shell, form, form.LoadProfilesCommand);
        await form.ChooseFromDirectoryCommand.ExecuteAsync(null);
        Assert.Equal(Text("Directory_ReasonDisabled"), refusal);
        // The form is left unfilled because nothing was chosen.
        Assert.Equal(string.Empty, form.Upn);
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
        // A new key is masked until it is revealed.
        Assert.Equal(Text("Secret_Mask"), field.DisplayText);
        field.ToggleRevealCommand.Execute(null);
        Assert.True(InstallKey.TryParse(field.DisplayText, out _));
        await field.CopyCommand.ExecuteAsync(null);
        // Copying puts the revealed text on the world's clipboard.
        Assert.Equal(field.DisplayText, world.Clipboard);
        // Advancing the world clock by exactly RevealDuration masks the key again.
        world.Time.Advance(SecretFieldViewModel.RevealDuration);
        Assert.Equal(Text("Secret_Mask"), field.DisplayText);
        // The list keeps the record without its secret, and leaving the page drops the key.
        Assert.Null(shell.Access.All.Single().Record.InstallKey);
        shell.NavigateCommand.Execute(shell.Access);
        // Navigating away from the actions page drops the key.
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
        // The revealed secret parses as an enrollment code.
        Assert.True(EnrollmentCode.TryParse(code, out _));
        var issued = shell.Codes.ConfiguratorCodes[0];
        // A newly issued code is listed as pending.
        Assert.Equal(Text("Codes_State_en_attente"), issued.State);

        // A pending code offers exactly one action: revoking it.
        await ((IAsyncRelayCommand)issued.Actions.Single().Command).ExecuteAsync(null);
        Assert.Equal(Text("Codes_State_revoque"), shell.Codes.ConfiguratorCodes[0].State);

        var enrolment = shell.Connection.Enrollment;
        enrolment.Code.Set(code);
        await enrolment.ContinueCommand.ExecuteAsync(null);
        // The revoked code is refused when used to enrol.
        Assert.Equal(Text("ApiError_code_invalide", "ZalvaRa"), enrolment.Error);
    }

    [Fact]
    public async Task AConfiguratorCodePastItsExpiryIsListedAsExpiredWithoutARevokeAction()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        // A negative hours value makes the code already expired when it is issued.
        world.Api.IssueCode("late@acme.test", "late@acme.test", Tenant, "VpnOperator", hours: -1);
        await ShowAsync(shell, shell.Codes, shell.Codes.LoadCommand);

        var expired = shell.Codes.ConfiguratorCodes.Single(item => item.Primary == "late@acme.test");
        Assert.Equal(Text("Codes_State_expire"), expired.State);
        // An expired code offers no action at all, not even revoke.
        Assert.Empty(expired.Actions);
    }

    [Fact]
    public async Task AnApiKeyIsCreatedThenRotatedWithAnOverlapAndEachSecretShown()
    {
        using var world = new PackagerWorld();
        world.Api.AddAccount("root@acme.test", "VpnAdmin", "admin password");
        var shell = await world.EnrolAsync("root@acme.test", "VpnAdmin", password: "admin password");
        Assert.True(shell.Session.IsSignedIn);
        await ShowAsync(shell, shell.Codes, shell.Codes.LoadCommand);
        var keys = shell.Codes.ApiClients;
        keys.Name = "publisher";
        await keys.CreateCommand.ExecuteAsync(null);
        string created = Revealed(shell.Codes.Secret);
        // Each API key secret starts with the vpnk_ prefix.
        Assert.StartsWith("vpnk_", created);

        var key = keys.Items.Single(item => item.Primary == "publisher");
        Assert.Equal(Text("Codes_KeyActive"), key.State);
        // The non-destructive action rotates the key; the old and new secrets overlap for a time.
        await ((IAsyncRelayCommand)key.Actions.First(action => !action.IsDestructive).Command).ExecuteAsync(null);

        var rotated = keys.Items.Single(item => item.Primary == "publisher");
        // The overlap text is formatted with an empty argument and matched by prefix. This works
        // only while that argument sits at the end of the resource text.
        Assert.StartsWith(Text("Codes_KeyOverlap", string.Empty), rotated.State);
        string renewed = Revealed(shell.Codes.Secret);
        Assert.StartsWith("vpnk_", renewed);
        // Rotating shows a new secret different from the first.
        Assert.NotEqual(created, renewed);
    }

    [Fact]
    public async Task AnAppEnrolmentIsIssuedAndRevokedAndATenantAdministratorNamed()
    {
        using var world = new PackagerWorld();
        world.Api.AddAccount("root@acme.test", "VpnAdmin", "admin password");
        var shell = await world.EnrolAsync("root@acme.test", "VpnAdmin", password: "admin password");
        var codes = shell.Codes;
        await ShowAsync(shell, codes, codes.LoadCommand);

        (codes.AppApplication, codes.AppAccount) = ("ZalvaRa", "kiosk@acme.test");
        await codes.IssueAppCodeCommand.ExecuteAsync(null);
        // The app code's secret parses as an enrollment code, like a configurator code.
        Assert.True(EnrollmentCode.TryParse(Revealed(codes.Secret), out _));
        var issued = Assert.Single(codes.AppCodes);
        await ((IAsyncRelayCommand)issued.Actions.Single().Command).ExecuteAsync(null);
        Assert.Equal(Text("Codes_State_revoque"), Assert.Single(codes.AppCodes).State);

        var admins = codes.TenantAdmins;
        (admins.Account, admins.TenantList) = ("lead@acme.test", Tenant);
        await admins.SaveCommand.ExecuteAsync(null);
        // The tenant list saved for the administrator is shown as the entry's second line.
        Assert.Equal(Tenant, admins.Items.Single(item => item.Primary == "lead@acme.test").Secondary);
    }

    [Fact]
    public async Task AProfileIsCreatedEditedThenDeleted()
    {
        using var world = new PackagerWorld();
        world.Api.AddDestination("intranet", "Intranet", "intranet.example.org", "tcp", 443);
        var shell = await world.EnrolAsync();
        var profiles = shell.Profiles;
        await ShowAsync(shell, profiles, profiles.LoadCommand);

        profiles.NewCommand.Execute(null);
        (profiles.Editor!.Name, profiles.Editor.First, profiles.Editor.Last) = ("Remote", "1000", "1999");
        // Checks the only destination offered, the one added to the server above.
        profiles.Editor.Destinations.Single().IsChecked = true;
        await profiles.SaveCommand.ExecuteAsync(null);
        var remote = profiles.Items.Single(item => item.Name == "Remote");
        Assert.Equal(new[] { "intranet" }, remote.Profile.Destinations!);
        // The profile's first action opens it in the editor, so the save below edits rather than
        // creates.
        remote.Actions[0].Command.Execute(null);
        profiles.Editor!.Last = "1499";
        await profiles.SaveCommand.ExecuteAsync(null);
        remote = profiles.Items.Single(item => item.Name == "Remote");
        Assert.Equal("1499", remote.Profile.Last);

        await profiles.DeleteCommand.ExecuteAsync(remote);
        // Reloads before asserting, so the deletion is checked against the server's list.
        await profiles.LoadCommand.ExecuteAsync(null);
        Assert.DoesNotContain(profiles.Items, item => item.Name == "Remote");
    }

    [Fact]
    public async Task TheTunnelNameIsSetAnInvalidOneRefusedAndTheDefaultRestored()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        var page = shell.TunnelName;
        await ShowAsync(shell, page, page.LoadCommand);
        // A tenant with no tunnel name set shows the default.
        Assert.True(page.IsDefault);

        page.Name = "Acme VPN";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Acme VPN", page.Current!.TunnelDisplayName);
        Assert.False(page.IsDefault);

        // A control character makes the name invalid as soon as it is assigned, and disables
        // saving.
        page.Name = "Acme\u0007VPN";
        Assert.Equal(Text("TunnelName_Invalid"), page.Problem);
        Assert.False(page.SaveCommand.CanExecute(null));

        await page.ResetCommand.ExecuteAsync(null);
        Assert.True(page.IsDefault);
        // Resetting clears the custom name, and the default display name returns.
        Assert.Equal("Acme", page.Current!.TunnelDisplayName);
    }

    [Fact]
    public async Task TheLockModeChangedInTheSettingsIsAskedForAtTheNextStart()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        var settings = shell.Settings;
        await ShowAsync(shell, settings, settings.LoadStatusCommand);
        // EnrolAsync protects with a password unless told otherwise.
        Assert.Equal(Text("Lock_ModePassword"), settings.CurrentMode);

        Lock(settings.Lock, LocalLockMode.Pin);
        settings.ChangeModeCommand.Execute(null);
        Assert.Equal(Text("Settings_ModeChanged"), settings.Status);
        Assert.Equal(Text("Lock_ModePin"), settings.CurrentMode);

        var next = world.NewShell();
        next.Start();
        var unlock = next.Connection.Unlock;
        // The next start asks for the PIN chosen in the settings, not the password.
        Assert.True(unlock.NeedsPin && !unlock.NeedsPassword);
        unlock.Pin.Set(LockPin);
        unlock.UnlockCommand.Execute(null);
        await SettleAsync(next.Connection.SignIn.SignInCommand);
        Assert.True(next.Session.IsSignedIn);
    }

    [Fact]
    public async Task ForgettingTheDeviceRemovesItsEnrolmentAndGoesBackToEnrolment()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        await ShowAsync(shell, shell.Settings);

        await shell.Settings.ForgetCommand.ExecuteAsync(null);
        Assert.Null(world.Current);
        // Forgetting the device also removes its certificate from the world.
        Assert.Null(world.Certificate);
        Assert.False(shell.Session.IsSignedIn);
        Assert.Same(shell.Connection, shell.CurrentPage);
        // The shell returns to the enrolment step.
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
        // Each resend waits out the client's ResendDelay, so the refusal comes from the server's
        // rate limit rather than from the client.
        for (int resend = 0; resend < 3; resend++)
        {
            world.Time.Advance(EnrollmentViewModel.ResendDelay);
            await enrolment.ResendCommand.ExecuteAsync(null);
        }

        // The server asks for 60 seconds, and the wait is formatted into the error message.
        Assert.Equal(Text("ApiError_trop_de_tentatives", Text("Common_Seconds", 60)), enrolment.Error);
        Assert.False(enrolment.ResendCommand.CanExecute(null));
        world.Time.Advance(TimeSpan.FromSeconds(60));
        // Resend is allowed again only once those 60 seconds have passed on the world clock.
        Assert.True(enrolment.ResendCommand.CanExecute(null));
    }

    [Fact]
    public async Task ARefusalByTheServerIsShownAndClosesTheFeature()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        // The role is lowered after sign-in, so the server refuses the next write.
        world.Api.SetRole(Account, "VpnReader");

        await CreateAccessAsync(shell);
        Assert.Equal(Text("ApiError_acces_refuse", "ZalvaRa"), shell.NewAccess.Error);
        Assert.Equal(Text("Capability_RefusedByServer"), shell.NewAccess.OperateReason);
        // The refusal disables creation on the form, with the server's refusal given as the
        // reason.
        Assert.False(shell.NewAccess.CreateCommand.CanExecute(null));
    }

    [Fact]
    public async Task ASessionTheServerEndedReadsAsSignedOutAndIsSignedInAgainFromTheConnectionPage()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        // The server drops every session while the shell still thinks it is signed in.
        world.Api.EndSessions();

        await shell.Access.LoadCommand.ExecuteAsync(null);
        // The first call after that reads as signed out, not as an error of the list itself.
        Assert.Equal(Text("ApiError_SignedOut"), shell.Access.Error);
        Assert.False(shell.Session.IsSignedIn);

        // The connection page is where the operator signs in again.
        shell.NavigateCommand.Execute(shell.Connection);
        await SettleAsync(shell.Connection.SignIn.SignInCommand);
        Assert.True(shell.Session.IsSignedIn);
        // After signing in again, the shell returns to the access list.
        Assert.Same(shell.Access, shell.CurrentPage);
    }

    [Fact]
    public async Task ANetworkFailureIsShownAndRetried()
    {
        using var world = new PackagerWorld();
        var shell = await world.EnrolAsync();
        world.NetworkDown = true;

        await shell.Access.LoadCommand.ExecuteAsync(null);
        // A network failure shows its own message on the list.
        Assert.Equal(Text("ApiError_Network"), shell.Access.Error);
        world.NetworkDown = false;
        await shell.Access.RetryCommand.ExecuteAsync(null);
        // Retrying after the network is back clears the error and loads the list.
        Assert.Null(shell.Access.Error);
        Assert.True(shell.Access.IsLoaded);
    }

    /// <summary>Fills the new-access form for a directory account and creates it, a Windows device unless told.</summary>
    private static async Task CreateAccessAsync(PackagerShellViewModel shell, string upn = "ana@acme.test", string device = "ANA-01",
        string profile = "Standard", Guid? account = null, bool windows = true)
    {
        var form = shell.NewAccess;
        // Shows the form first so its profiles load before the fields are set. The default profile
        // is "Standard".
        await ShowAsync(shell, form, form.LoadProfilesCommand);
        (form.Upn, form.ObjectGuid, form.Device, form.Profile, form.IsWindows)
            = (upn, (account ?? Guid.NewGuid()).ToString(), device, profile, windows);
        await form.CreateCommand.ExecuteAsync(null);
    }

    /// <summary>Reveals the one-time secret shown and reads it.</summary>
    private static string Revealed(OneTimeSecretViewModel secret)
    {
        // Toggles the reveal, so a second call on the same field would mask the secret again.
        secret.Field!.ToggleRevealCommand.Execute(null);
        return secret.Field.DisplayText;
    }
}
