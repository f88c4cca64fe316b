/*
 * Runs a three-step enrollment. The typed key is claimed first, and the server emails a PIN.
 * Confirming that PIN returns an envelope, which is opened and whose configuration is sealed under
 * a local lock and saved. Claim and confirm both go through WithChallengeAsync, which fetches a
 * fresh challenge and sends a proof built from the key, the edition, the locator, the challenge
 * and the session certificate fingerprint. The parsed key, the PIN and the opened content are held
 * between steps and dropped by Open, ForgetSecrets or a completed Protect. One timer serves both
 * the resend countdown and the end of a rate-limit block, posting Tick to the dispatcher.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>The enrollment screen: key, email PIN, the on-this-device password.</summary>
public sealed partial class EnrollmentViewModel : PackagerPageViewModel
{
    /// <summary>How long a sent PIN is expected to arrive before asking again.</summary>
    public static readonly TimeSpan ResendDelay = TimeSpan.FromSeconds(60);

    private readonly ILogger _logger;

    /// <summary>The two secrets that end up on a user's desk.</summary>
    public SecretEntry Code { get; } = new();
    public SecretEntry Pin { get; } = new();

    /// <summary>The lock this configuration is sealed under.</summary>
    public LockSetupViewModel Lock { get; }

    /// <summary>
    /// Each change of step raises the three Is*Step notifications, which is how the view switches
    /// panels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCodeStep))]
    [NotifyPropertyChangedFor(nameof(IsPinStep))]
    [NotifyPropertyChangedFor(nameof(IsProtectStep))]
    private EnrollmentStep _step;

    /// <summary>
    /// Every change of IsBusy re-evaluates all four commands, so none of them can start while a
    /// call is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResendCommand))]
    [NotifyCanExecuteChangedFor(nameof(ProtectCommand))]
    private bool _isBusy;

    [ObservableProperty] private string _codeFeedback = string.Empty;
    [ObservableProperty] private string _pinSentText = string.Empty;
    [ObservableProperty] private string _resendText = string.Empty;

    /// <summary>
    /// The parsed key, set by Continue and cleared by Open or ForgetSecrets. Resend and Confirm
    /// stay disabled while it is null.
    /// </summary>
    private EnrollmentCode? _code;
    // The bytes of the state being sealed: held from the opening of the envelope
    // to its sealing, zeroed then, like every other secret here.
    private byte[]? _content;
    private EnrollmentConfiguration? _configuration;
    /// <summary>
    /// The moment from which Resend may run. A successful claim sets it to now plus ResendDelay,
    /// and an expired PIN sets it to now.
    /// </summary>
    private DateTimeOffset _resendAt;
    /// <summary>
    /// The end of a rate-limit cooldown. Continue, Resend and Confirm check it through IsBlocked;
    /// Protect does not.
    /// </summary>
    private DateTimeOffset _blockedUntil;
    /// <summary>
    /// A one-shot timer. Arm disposes any previous one, so at most one is pending.
    /// </summary>
    private ITimer? _timer;

    public EnrollmentViewModel(PackagerSession session)
        : base(session)
    {
        _logger = Environment.Loggers.CreateLogger<EnrollmentViewModel>();
        Lock = new(Culture, LocalLockMode.Password);

        // Key edits refresh the feedback text and Continue. PIN edits refresh Confirm. Any change
        // to the lock or to its three entries refreshes Protect.
        Code.Changed += (_, _) => OnCodeChanged();
        Pin.Changed += (_, _) => ConfirmCommand.NotifyCanExecuteChanged();
        Lock.PropertyChanged += (_, _) => ProtectCommand.NotifyCanExecuteChanged();
        foreach (var entry in new[] { Lock.Password, Lock.PasswordConfirm, Lock.Pin })
            entry.Changed += (_, _) => ProtectCommand.NotifyCanExecuteChanged();

        // The plain label is shown until the first countdown replaces it.
        ResendText = Text("Enroll_Resend");
    }

    /// <summary>Raised when an enrollment has been sealed and recorded.</summary>
    public event EventHandler? Completed;

    public override string Title => Text("Enroll_Title", Environment.ProductName);
    public override bool RequiresSession => false;
    public string Intro => Text("Enroll_Intro", Environment.ProductName);

    public bool IsCodeStep => Step is EnrollmentStep.Code;
    public bool IsPinStep => Step is EnrollmentStep.Pin;
    public bool IsProtectStep => Step is EnrollmentStep.Protect;

    public override void OnLeave()
    {
        // Only the lock's entries are cleared when the page is left. The key, PIN and opened
        // content stay until Reset or a completed Protect drops them.
        Lock.Clear();
    }

    /// <summary>Back to the first step, nothing of what was typed left behind.</summary>
    public void Reset()
    {
        ForgetSecrets();
        Code.Clear();
        Error = null;
        Status = string.Empty;
        Step = EnrollmentStep.Code;
    }

    /// <summary>Fills the key from argv: a typed key must never land in a shell
    /// history. Only a bindable one, and only on a fresh form.</summary>
    public bool Prefill(string code)
    {
        // Returns false once a later step is showing, so a prefilled key never replaces a claim in
        // progress. It also returns false for a key that does not parse.
        if (Step != EnrollmentStep.Code || !EnrollmentCode.TryParse(code, out _)) return false;
        Code.Prefill(code);
        Status = Text("Enroll_CodeFromInstaller");
        return true;
    }

    // ------------------------------------------------------------------ step 1

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync(CancellationToken cancellationToken)
    {
        // Inspect already reported Valid in CanContinue, so this parse failing just does
        // nothing.
        if (!EnrollmentCode.TryParse(Code.Value, out var code)) return;
        // ClaimAsync reads _code, so it has to be set before the call.
        _code = code;
        await ClaimAsync(cancellationToken);
    }

    private bool CanContinue()
        => !IsBusy && !IsBlocked && EnrollmentCode.Inspect(Code.Value) == InstallKeyInputStatus.Valid;

    [RelayCommand(CanExecute = nameof(CanResend))]
    private Task ResendAsync(CancellationToken cancellationToken) => ClaimAsync(cancellationToken);

    /// <summary>
    /// Nothing raises a change as time passes, so the time condition here is re-checked by Tick
    /// calling NotifyCommands.
    /// </summary>
    private bool CanResend() => !IsBusy && !IsBlocked && _code is not null && Environment.Time.GetUtcNow() >= _resendAt;

    // ------------------------------------------------------------------ step 2

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync(CancellationToken cancellationToken)
    {
        var code = _code!;
        IsBusy = true;
        Error = null;
        try
        {
            // With no client, a message is shown and the method returns, and the finally block
            // still clears IsBusy.
            if (Session.CreateEnrollmentClient() is not { } client)
            {
                ShowMessage(Text("Connection_NotConfigured"), "not_configured");
                return;
            }
            // The certificate fingerprint goes into the proof message and is checked again against
            // the configuration in Open.
            var fingerprint = EnrollmentProof.CertificateFingerprint(Session.EnsureCertificate().RawData);
            var locator = InstallKeyDerivation.DeriveLocator(code, Environment.Edition);
            // On a retry the proof is rebuilt from the new challenge. The typed PIN travels beside
            // the proof, not inside it.
            var answer = await WithChallengeAsync(client, locator, "confirm",
                challenge => client.EnrollmentConfirmAsync(locator, challenge,
                    EnrollmentProof.Compute(code, Environment.Edition,
                        EnrollmentProof.ConfirmMessage(locator, challenge, fingerprint)), Pin.Value, cancellationToken),
                cancellationToken);
            if (!answer.IsSuccess)
            {
                OnConfirmRefused(answer);
                return;
            }
            // On success, the answer's value is the envelope string handed to Open.
            Open(code, answer.Value!, fingerprint);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The PIN must be exactly six ASCII digits. For example, "12345" or "12a456" keeps Confirm
    /// disabled.
    /// </summary>
    private bool CanConfirm() => !IsBusy && !IsBlocked && _code is not null && Pin.Value.Length == 6
                                 && Pin.Value.All(char.IsAsciiDigit);

    [RelayCommand]
    private void Back() => Reset();

    // ------------------------------------------------------------------ step 3

    [RelayCommand(CanExecute = nameof(CanProtect))]
    private void Protect()
    {
        // Protect has nothing to seal unless Open has stored both the content and the
        // configuration.
        if (_content is null || _configuration is null) return;
        try
        {
            // If sealing or saving throws one of the three listed exception types, the step stays
            // at Protect with the content intact, so the user can try again.
            var sealedBlob = Session.Lock.SealNew(_content, Lock.Selected.Mode, Lock.PasswordValue, Lock.PinValue);
            Environment.Enrollments.SavePending(sealedBlob);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            // Only the exception's type name, such as IOException, goes to the log and the
            // message, never its text.
            var operation = failure.GetType().Name;
            PackagerLog.FileOperationFailed(_logger, operation);
            ShowMessage(Text("Enroll_SaveFailed"), operation);
            return;
        }
        // The configuration is activated before ForgetSecrets nulls it. Completed is raised last,
        // after the form is back on its first step.
        PackagerLog.EnrollmentSaved(_logger, _configuration.Version, _configuration.Scope, _configuration.Tenant);
        Session.Activate(_configuration, true);
        ForgetSecrets();
        Lock.Clear();
        Code.Clear();
        Status = Text("Enroll_Success");
        Step = EnrollmentStep.Code;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private bool CanProtect() => !IsBusy && _content is not null && Lock.IsComplete;

    // ----------------------------------------------------------------- the PIN

    private bool IsBlocked => Environment.Time.GetUtcNow() < _blockedUntil;

    /// <summary>
    /// ClaimAsync is shared by Continue and Resend. On success it shows the masked address, drops
    /// any earlier PIN, moves to the PIN step and starts the resend countdown.
    /// </summary>
    private async Task ClaimAsync(CancellationToken cancellationToken)
    {
        var code = _code!;
        IsBusy = true;
        Error = null;
        try
        {
            if (Session.CreateEnrollmentClient() is not { } client)
            {
                ShowMessage(Text("Connection_NotConfigured"), "not_configured");
                return;
            }
            var fingerprint = EnrollmentProof.CertificateFingerprint(Session.EnsureCertificate().RawData);
            var locator = InstallKeyDerivation.DeriveLocator(code, Environment.Edition);
            var answer = await WithChallengeAsync(client, locator, "claim",
                challenge => client.EnrollmentClaimAsync(locator, challenge,
                    EnrollmentProof.Compute(code, Environment.Edition,
                        EnrollmentProof.ClaimMessage(locator, challenge, fingerprint)),
                    cancellationToken), cancellationToken);
            if (!answer.IsSuccess)
            {
                // A retry is offered only for the courriel_indisponible code or a network failure;
                // every other refusal shows no retry.
                Refused(answer, answer.Is("courriel_indisponible") || answer.Status == ApiCallStatus.Network
                    ? ClaimAsync : null);
                return;
            }
            PinSentText = Text("Enroll_PinSent", PlainMaskedEmail(answer.Value!.MaskedEmail));
            Pin.Clear();
            Step = EnrollmentStep.Pin;
            StartResendCountdown();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A challenge is single use and expires within minutes: one transparent
    /// fetch and one retry when the server refuses a spent one, nothing more.</summary>
    private async Task<ApiAnswer<T>> WithChallengeAsync<T>(ConfiguratorApiClient client, string locator,
        string step, Func<string, Task<ApiAnswer<T>>> call, CancellationToken cancellationToken)
    {
        // There are at most two rounds. A failed challenge fetch returns at once, and only a
        // defi_invalide answer leads to a second round. After two such answers the last one is
        // returned, and it is never null, because every round that gets past the fetch assigns it.
        ApiAnswer<T>? last = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var challenged = await client.EnrollmentChallengeAsync(locator, cancellationToken);
            PackagerLog.EnrollmentStep(_logger, "challenge", challenged.Status, challenged.HttpStatus, challenged.Code);
            if (!challenged.IsSuccess) return challenged.Without<T>();
            last = await call(challenged.Value!.Challenge);
            PackagerLog.EnrollmentStep(_logger, step, last.Status, last.HttpStatus, last.Code);
            if (!last.Is("defi_invalide")) return last;
        }
        return last!;
    }

    /// <summary>A wrong PIN asks for another one rather than going back: the key stays
    /// valid until one succeeds.</summary>
    private void OnConfirmRefused(ApiAnswer<string> answer)
    {
        // When a wrong PIN comes with a remaining-attempts count, the PIN is cleared and the step
        // stays the same. A wrong PIN without a count falls through to Refused.
        if (answer.Is("nip_invalide") && answer.PinAttemptsLeft is { } left)
        {
            Pin.Clear();
            ShowMessage(Text("Enroll_PinAttemptsLeft", left), answer.Code);
            return;
        }
        if (answer.Is("nip_expire"))
        {
            // An expired PIN makes Resend available immediately instead of waiting out the
            // countdown.
            _resendAt = Environment.Time.GetUtcNow();
            ResendText = Text("Enroll_Resend");
            ResendCommand.NotifyCanExecuteChanged();
        }
        // Only a network failure offers to run Confirm again.
        Refused(answer, answer.Status == ApiCallStatus.Network ? ConfirmAsync : null);
    }

    private void Refused<T>(ApiAnswer<T> answer, Func<CancellationToken, Task>? retry)
    {
        // For example, a RetryAfter of 30 s blocks the commands until now plus 30 s, and without
        // one the block lasts ResendDelay, 60 s. Tick fires when the block ends and re-enables the
        // commands.
        if (answer.Status == ApiCallStatus.RateLimited)
        {
            // The cooldown is ours to hold.
            _blockedUntil = Environment.Time.GetUtcNow() + (answer.RetryAfter ?? ResendDelay);
            Arm(_blockedUntil - Environment.Time.GetUtcNow());
        }
        ShowApiError(answer, retry);
        NotifyCommands();
    }

    // ------------------------------------------------------------- the envelope

    private void Open(EnrollmentCode code, string envelope, string fingerprint)
    {
        // TryOpen returns null on success or an error code otherwise. Only
        // enrollment_version_unsupported gets its own message; every other code gets the generic
        // one.
        if (EnrollmentEnvelope.TryOpen(envelope, code, Environment.Edition, out var json, out var keyVersion,
                out var tenant) is { } keyError)
        {
            // The key does not travel in a support log.
            PackagerLog.EnrollmentRefused(_logger, "open", keyError);
            ShowMessage(Text(keyError == "enrollment_version_unsupported"
                ? "Enroll_VersionUnsupported" : "Enroll_ConfigurationInvalid"), keyError);
            return;
        }
        // TryRead checks the configuration against the certificate fingerprint and the default
        // routes base. The codes not in the switch show the generic invalid message.
        if (EnrollmentConfiguration.TryRead(json, fingerprint, Environment.Http.DefaultRoutesBase,
                out var configuration, out var unknown) is { } error)
        {
            PackagerLog.EnrollmentRefused(_logger, "read", error);
            ShowMessage(Text(error switch
            {
                "configuration_api_address_refused" => "Enroll_ApiAddressRefused",
                "configuration_certificate_mismatch" => "Enroll_CertificateMismatch",
                "configuration_version_unsupported" => "Enroll_VersionUnsupported",
                _ => "Enroll_ConfigurationInvalid",
            }), error);
            return;
        }
        // Members the reader does not know are only logged; the configuration is still accepted.
        PackagerLog.UnknownConfigurationMembers(_logger, unknown);
        // The content is kept as a byte array so that ForgetSecrets can zero it.
        _content = Encoding.UTF8.GetBytes(json);
        _configuration = configuration;
        // The typed code and the PIN are done with.
        _code = null;
        Code.Clear();
        Pin.Clear();
        // StopTimer also cancels a pending rate-limit wake-up along with the countdown.
        StopTimer();
        Step = EnrollmentStep.Protect;
        NotifyCommands();
    }

    // ----------------------------------------------------------------- display

    private void OnCodeChanged()
    {
        // Any status not listed, which includes Valid, shows the valid text.
        CodeFeedback = EnrollmentCode.Inspect(Code.Value) switch
        {
            InstallKeyInputStatus.Empty => string.Empty,
            InstallKeyInputStatus.Incomplete => Text("Enroll_CodeIncomplete"),
            InstallKeyInputStatus.InvalidCharacter => Text("Enroll_CodeInvalidCharacter"),
            InstallKeyInputStatus.TooLong => Text("Enroll_CodeTooLong"),
            InstallKeyInputStatus.WrongKeyOrProduct => Text("Enroll_CodeWrongProduct"),
            _ => Text("Enroll_CodeValid"),
        };
        ContinueCommand.NotifyCanExecuteChanged();
    }

    private void StartResendCountdown()
    {
        // For example, a claim at 12:00:00 allows a resend from 12:01:00.
        _resendAt = Environment.Time.GetUtcNow() + ResendDelay;
        Tick();
    }

    private void Tick()
    {
        var remaining = _resendAt - Environment.Time.GetUtcNow();
        if (remaining > TimeSpan.Zero)
        {
            // The value is rounded up: 59.2 s left shows 60, and 0.4 s shows 1, so 0 is never
            // shown while waiting.
            ResendText = Text("Enroll_ResendIn", (int)Math.Ceiling(remaining.TotalSeconds));
            // Tick re-arms every second until the remaining time reaches zero, then shows the
            // plain label.
            Arm(TimeSpan.FromSeconds(1));
        }
        else
        {
            ResendText = Text("Enroll_Resend");
        }
        NotifyCommands();
    }

    /// <summary>On the UI thread.</summary>
    private void Arm(TimeSpan delay)
    {
        StopTimer();
        // The period is infinite, so the timer fires once. Its callback runs off the UI thread and
        // posts Tick to the dispatcher, so the properties change on the UI thread.
        _timer = Environment.Time.CreateTimer(
            _ => Environment.Dispatcher.Post(Tick), null, delay,
            Timeout.InfiniteTimeSpan);
    }

    private void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// The conditions depend on the clock and on private fields that raise no change, so every
    /// command is re-checked here.
    /// </summary>
    private void NotifyCommands()
    {
        ContinueCommand.NotifyCanExecuteChanged();
        ResendCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        ProtectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The key entry itself is left alone here; Reset and Protect clear it separately. The content
    /// is zeroed before its reference is dropped.
    /// </summary>
    private void ForgetSecrets()
    {
        _code = null;
        Pin.Clear();
        StopTimer();
        if (_content is not null)
        {
            CryptographicOperations.ZeroMemory(_content);
            _content = null;
        }
        _configuration = null;
    }

    /// <summary>The address to show back: the one the API answered with, trusted no
    /// more than anything else from it, and hostile to nothing.</summary>
    private static string PlainMaskedEmail(string? masked)
        => masked is { Length: > 0 and <= 254 } && !masked.Any(char.IsControl) ? masked : "***";
}
