using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Signs in again with the installed account. Asks for the password when the installed configuration
/// needs one, and for a six-digit code when the account requires it.
/// </summary>
public sealed partial class SignInViewModel : PackagerPageViewModel
{
    public SecretEntry Password { get; } = new();
    public SecretEntry Totp { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool NeedsTotp { get; set; }

    public SignInViewModel(PackagerSession session) : base(session)
    {
        Password.Changed += (_, _) => SignInCommand.NotifyCanExecuteChanged();
        Totp.Changed += (_, _) => SignInCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Raised once sign-in has succeeded.</summary>
    public event EventHandler? SignedIn;

    /// <summary>Raised when the account was refused and has been closed.</summary>
    public event EventHandler<RefusalEventArgs>? EnrollmentNeeded;

    public override string Title => Text("SignIn_Title");
    public override bool RequiresSession => false;

    public string Intro => Text("SignIn_Intro", Session.Configuration?.Account ?? string.Empty);

    /// <summary>
    /// Only configuration version 2 asks for a password.
    /// </summary>
    public bool NeedsPassword => Session.Configuration?.Version == 2;

    /// <summary>Resets the page before it is shown.</summary>
    public void Prepare()
    {
        Error = null;
        Password.Clear();
        Totp.Clear();
        // The code field appears up front when the account is already known to require it.
        NeedsTotp = Session.Capabilities.TotpRequired;
        OnPropertyChanged(nameof(Intro));
        OnPropertyChanged(nameof(NeedsPassword));
        SignInCommand.NotifyCanExecuteChanged();
    }

    partial void OnNeedsTotpChanged(bool value) => SignInCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        try
        {
            var result = await Session.SignInAsync(
                NeedsPassword ? Password.Value : null,
                NeedsTotp ? Totp.Value : null,
                cancellationToken);
            // The one-time code is cleared after an attempt that reached the server, since it cannot be
            // reused; the password is kept on failure so it need not be typed again.
            if (result.Status != ApiCallStatus.Network)
            {
                Totp.Clear();
            }
            if (result.IsSuccess)
            {
                Password.Clear();
                SignedIn?.Invoke(this, EventArgs.Empty);
                return;
            }
            // A code-required answer reveals the code field and still falls through to show the
            // error.
            if (result.Is("amf_requise"))
            {
                NeedsTotp = true;
            }
            if (result.Is("cle_api_invalide") || result.Is("certificat_refuse"))
            {
                // A rejected key or certificate closes the account before the page asks for a new
                // enrolment.
                Session.CloseRefusedAccount();
                EnrollmentNeeded?.Invoke(this, new RefusalEventArgs(
                    ApiErrorText.Describe(result, Culture, Environment.ProductName), result.Code));
                return;
            }
            // Only network failures offer a retry of the same sign-in.
            this.ShowApiError(result, result.Status == ApiCallStatus.Network ? SignInAsync : null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The code must be exactly six characters; the password only needs to be non-empty.
    /// </summary>
    private bool CanSignIn() => !IsBusy && Session.IsUnlocked && (!NeedsPassword || Password.HasValue) && (!NeedsTotp || Totp.Value.Length == 6);
}
