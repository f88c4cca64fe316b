/*
 * Runs the connection page as a small state machine. CurrentStep holds the sub-view-model on
 * screen (enrollment, unlock or sign-in), or null once the user is signed in. The constructor
 * chains the children's events: finished enrollment or unlock leads to sign-in, an erase goes back
 * to enrollment, and a sign-in refusal restarts the choice. Start picks the step from the session
 * in this order: signed in, unlocked, stored account, otherwise enrollment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Services;
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>Selects either enrollment, the local password challenge, or Entra sign-in.</summary>
public sealed partial class ConnectionViewModel : PackagerPageViewModel
{
    /// <summary>Raised after Entra sign-in so the shell can load enrolled tenants.</summary>
    public event EventHandler? SignedIn;

    public ConnectionViewModel(PackagerSession session) : base(session)
    {
        Enrollment = new EnrollmentViewModel(session);
        Unlock = new UnlockViewModel(session);
        SignIn = new SignInViewModel(session);
        Tenants = new TenantSelectorViewModel(session);
        Enrollment.Completed += (_, _) => ShowSignIn();
        Unlock.Unlocked += (_, _) => ShowSignIn();
        Unlock.Erased += (_, _) => ShowEnrollment();
        SignIn.SignedIn += (_, _) => OnSignedIn();
        // Start re-evaluates the session, so the refusal shows on whichever step it selects; if
        // that leaves CurrentStep null, the refusal is not shown.
        SignIn.EnrollmentNeeded += (_, refusal) =>
        {
            Start();
            CurrentStep?.ShowRefusal(refusal.Message, refusal.Code);
        };
    }

    public override string Title => Text("Nav_Connection");
    public override bool RequiresSession => false;
    public EnrollmentViewModel Enrollment { get; }
    public UnlockViewModel Unlock { get; }
    public SignInViewModel SignIn { get; }
    public TenantSelectorViewModel Tenants { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(SignedInText))]
    public partial PackagerPageViewModel? CurrentStep { get; set; }

    /// <summary>
    /// CurrentStep is also null before Start runs, so the session check keeps this false until
    /// sign-in has actually happened.
    /// </summary>
    public bool IsSignedIn => CurrentStep is null && Session.IsSignedIn;
    public string SignedInText => Text("SignIn_SignedIn", Session.Configuration?.Account ?? string.Empty);

    /// <summary>Chooses enrollment when the terminal has no account.</summary>
    public void Start()
    {
        if (Session.IsSignedIn)
        {
            // Each branch that skips enrollment discards the pending activation code; only the
            // enrollment branch consumes it.
            Environment.PendingActivation.Discard();
            CurrentStep = null;
            return;
        }
        if (Session.IsUnlocked)
        {
            Environment.PendingActivation.Discard();
            ShowSignIn();
            return;
        }
        if (Session.HasStoredAccount)
        {
            Environment.PendingActivation.Discard();
            CurrentStep = Unlock;
            Unlock.Prepare();
            return;
        }

        ShowEnrollment();
        // Taken after ShowEnrollment so the Reset runs before the code is prefilled.
        var code = Environment.PendingActivation.Take();
        if (code is not null) Enrollment.Prefill(code);
    }

    public void ShowEnrollment()
    {
        Enrollment.Reset();
        CurrentStep = Enrollment;
    }

    public override void OnLeave() => CurrentStep?.OnLeave();

    [RelayCommand]
    private async Task SignOutAsync(CancellationToken cancellationToken)
    {
        await Session.SignOutAsync(cancellationToken);
        ShowSignIn();
    }

    private void ShowSignIn()
    {
        SignIn.Prepare();
        CurrentStep = SignIn;
        // Signs in at once when no password or TOTP entry is needed and the command can run.
        if (!SignIn.NeedsPassword && !SignIn.NeedsTotp && SignIn.SignInCommand.CanExecute(null))
            SignIn.SignInCommand.Execute(null);
    }

    private void OnSignedIn()
    {
        Tenants.Prepare();
        CurrentStep = null;
        // CurrentStep may already be null, which raises no change notification, so IsSignedIn is
        // refreshed explicitly.
        OnPropertyChanged(nameof(IsSignedIn));
        SignedIn?.Invoke(this, EventArgs.Empty);
    }
}
