using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Send diagnostics: show exactly what the archive holds, get the user's
/// explicit button click, send, and get back the reference in a field they can select and copy.
/// </summary>
public sealed partial class SupportViewModel : ObservableObject
{
    private readonly IServiceClient _service;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    /// <summary>The shared state, for the policy seam.</summary>
    private readonly MainViewModel? _main;

    public SupportViewModel(
        IServiceClient service,
        IClipboardService clipboard,
        TimeProvider time,
        string productName,
        SupportContact contact,
        MainViewModel? main = null)
    {
        // Every dependency is checked before any field is set, so a bad argument leaves no
        // half-built model subscribed to the main view model.
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        ArgumentNullException.ThrowIfNull(contact);
        _service = service;
        _clipboard = clipboard;
        _time = time;
        ProductName = productName;
        Contact = contact;
        _main = main;
        if (main is not null)
        {
            // The lambda is never unsubscribed, so the main view model keeps this instance alive
            // for its own lifetime.
            main.PropertyChanged += (_, args) =>
            {
                // Only these two properties feed the send gate; forwarding both keeps the button,
                // the lock reason and CanExecute in step with policy.
                if (args.PropertyName is nameof(MainViewModel.CanSendDiagnostics)
                    or nameof(MainViewModel.OperationsManagedByPolicy))
                {
                    OnPropertyChanged(nameof(IsSendAllowed));
                    OnPropertyChanged(nameof(SendLockedReason));
                    SendCommand.NotifyCanExecuteChanged();
                }
            };
        }
    }

    /// <summary>The one seam: whether policy allows sending diagnostics.</summary>
    public bool IsSendAllowed => _main?.CanSendDiagnostics ?? true;

    /// <summary>Named reason when the send path is policy-refused.</summary>
    public string? SendLockedReason => IsSendAllowed ? null : _main!.RefusalReasonOf("diagnostics");

    /// <summary>The product name, injected by the shell.</summary>
    public string ProductName { get; }

    /// <summary>Branded support contacts.</summary>
    public SupportContact Contact { get; }

    public string IntroText => LocalizedFormat.Format(Strings.Support_Intro, ProductName);
    public string? SiteText => string.IsNullOrWhiteSpace(Contact.Url)
        ? null
        : LocalizedFormat.Format(Strings.Support_Site, Contact.Url);
    public string? EmailText => string.IsNullOrWhiteSpace(Contact.Email)
        ? null
        : LocalizedFormat.Format(Strings.Support_Email, Contact.Email);
    public string? PhoneText => string.IsNullOrWhiteSpace(Contact.Phone)
        ? null
        : LocalizedFormat.Format(Strings.Support_Phone, Contact.Phone);
    public string? PhoneTollFreeText => string.IsNullOrWhiteSpace(Contact.PhoneTollFree)
        ? null
        : LocalizedFormat.Format(Strings.Support_PhoneTollFree, Contact.PhoneTollFree);
    /// <summary>
    /// An absent URL yields an empty string rather than empty parentheses; the retention in days is
    /// passed as the format's third argument.
    /// </summary>
    public string ConsentText => LocalizedFormat.Format(
        Strings.Support_ConsentExplanation,
        ProductName,
        string.IsNullOrWhiteSpace(Contact.Url) ? string.Empty : " (" + Contact.Url + ")",
        DiagnosticUpload.RetentionDays);

    /// <summary>
    /// The message limit, enforced at INPUT: excess typed text is refused. Excess arriving
    /// any other way is truncated in <see cref="SendAsync"/>.
    /// </summary>
    public static int MaxMessageLength => DiagnosticUpload.MaxMessageLength;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _consent;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReference))]
    [NotifyCanExecuteChangedFor(nameof(CopyReferenceCommand))]
    private string? _reference;

    [ObservableProperty]
    private string? _resultText;

    [ObservableProperty]
    private bool _isResultError;

    [ObservableProperty]
    private ErrorViewModel? _error;

    /// <summary>
    /// Consent, an idle state and policy must all hold; dropping any one lets a second send overlap
    /// or bypass policy.
    /// </summary>
    private bool CanSend() => Consent && !IsBusy && IsSendAllowed;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync(CancellationToken cancellationToken)
    {
        // The previous outcome is cleared before sending, so a stale reference cannot be copied
        // while this send runs.
        IsBusy = true;
        Error = null;
        ResultText = null;
        Reference = null;
        try
        {
            // Input enforces the limit; any excess arriving another way is truncated to the limit.
            string message = Message.Length > MaxMessageLength
                ? Message[..MaxMessageLength]
                : Message;
            // Consent is sent with its text id and version so the service can tell which wording
            // the user agreed to.
            DiagnosticsRequest request = new()
            {
                Consent = Consent,
                ConsentTextId = "diagnostics-upload",
                ConsentVersion = "1",
                UserMessage = string.IsNullOrWhiteSpace(message) ? null : message,
                Locale = CultureInfo.CurrentUICulture.Name,
                Source = "app"
            };
            DiagnosticsReceipt receipt = await _service.SendDiagnosticsAsync(request, cancellationToken);
            Reference = receipt.Reference;
            // The receipt is read INDEPENDENTLY of success: a refusal code
            // or a warning-only event still surfaces its reference.
            ResultText = OutcomeMessages.Of(receipt, ProductName);
            // An error is judged only by a missing reference, so a refusal that still carries a
            // reference is shown as a result, not an error.
            IsResultError = receipt.Reference is null;
            // Consent and message are cleared only when a reference came back, so a failed send
            // keeps the user's text and agreement for another try.
            if (!IsResultError)
            {
                // A fresh consent per send: nothing is retained or renewed.
                Consent = false;
                Message = string.Empty;
            }
        }
        catch (IpcClientException ex)
        {
            // The panel is declared before construction so the dismiss closure can compare against
            // this very instance.
            ErrorViewModel? panel = null;
            panel = new ErrorViewModel(
                ErrorMapper.FromException(ex, _time.GetUtcNow()),
                _clipboard,
                retry: SendAsync,
                dismiss: () => { if (ReferenceEquals(Error, panel)) Error = null; });
            Error = panel;
        }
        finally
        {
            // Runs on every path, including cancellation and exceptions other than
            // IpcClientException, so the send button can always re-enable.
            IsBusy = false;
        }
    }

    public bool HasReference => Reference is not null;

    [RelayCommand(CanExecute = nameof(HasReference))]
    private async Task CopyReferenceAsync(CancellationToken cancellationToken)
    {
        // Reference is non-null here because the command is enabled only while HasReference is
        // true.
        await _clipboard.SetTextAsync(Reference!, sensitive: false, cancellationToken);
        // The result line is rebuilt from a synthetic "diag_sent" receipt, so after copying it
        // reads as a success whatever the original code was.
        ResultText = OutcomeMessages.Of(
            new DiagnosticsReceipt { Code = "diag_sent", Reference = Reference },
            ProductName) + " " + Strings.Support_Copied;
    }
}
