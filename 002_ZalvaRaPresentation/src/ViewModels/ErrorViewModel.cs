/*
 * Wraps one UserError for display and decides in the constructor which primary and secondary
 * actions can actually run. Those actions, the detail toggle, copying and dismissal are exposed as
 * generated commands. Availability depends on the retry delegate and the optional action handler,
 * so an action with no backing becomes Close or is hidden. Running any action first invokes the
 * dismiss callback and then performs the chosen step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Represents one localized error with guidance and optional technical detail.
/// </summary>
public sealed partial class ErrorViewModel : ObservableObject
{
    private readonly ZalvaRa.Presentation.Services.IClipboardService _clipboard;
    private readonly Func<System.Threading.CancellationToken, Task>? _retry;
    private readonly Action _dismiss;
    private readonly IErrorActionHandler? _actions;
    private readonly ErrorActionKind _action;
    private readonly ErrorActionKind? _secondaryAction;

    [ObservableProperty] private bool _isDetailExpanded;
    [ObservableProperty] private string _copyFeedback = string.Empty;

    public ErrorViewModel(UserError error, IClipboardService clipboard,
        Func<System.Threading.CancellationToken, Task>? retry, Action dismiss, IErrorActionHandler? actions = null)
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(dismiss);
        Error = error;
        _clipboard = clipboard;
        // The retry delegate is kept only when the error offers Retry as its primary or secondary
        // action; otherwise it is dropped, and IsAvailable then reports Retry as unavailable.
        _retry = error.Action == ErrorActionKind.Retry || error.SecondaryAction == ErrorActionKind.Retry ? retry : null;
        _dismiss = dismiss;
        _actions = actions;
        // This must run after _retry and _actions are assigned because IsAvailable reads them; for
        // example, OpenSettings with no handler becomes Close.
        _action = IsAvailable(error.Action) ? error.Action : ErrorActionKind.Close;
        // A secondary action survives only if it differs from the primary, can run and is not
        // Close. For example, if primary Retry has no delegate it becomes Close, and a secondary
        // OpenJournal with a handler is still kept.
        _secondaryAction = error.SecondaryAction is { } secondary && secondary != _action && IsAvailable(secondary) && secondary != ErrorActionKind.Close ? secondary : null;
        CopyFeedback = string.Empty;
    }

    public UserError Error { get; }
    public string Code => Error.Code;
    public string Title => Error.Title;
    public string Guidance => Error.Guidance;
    public string TechnicalDetail => Error.TechnicalDetail;
    public ErrorActionKind ActionKind => _action;
    public string ActionText => TextOf(_action);
    public bool IsRetry => _action == ErrorActionKind.Retry;
    public ErrorActionKind? SecondaryActionKind => _secondaryAction;
    public string SecondaryActionText => _secondaryAction is { } secondary ? TextOf(secondary) : string.Empty;

    /// <summary>
    /// Gets the default action text for an action kind.
    /// </summary>
    /// <param name="action">The action kind.</param>
    /// <returns>The localized default action.</returns>
    public static string TextOf(ErrorActionKind action) => action switch
    {
        ErrorActionKind.Retry => Strings.Action_Retry,
        ErrorActionKind.OpenSettings => Strings.Action_OpenSettings,
        ErrorActionKind.OpenJournal => Strings.Action_OpenJournal,
        ErrorActionKind.ContactSupport => Strings.Action_ContactSupport,
        _ => Strings.Action_Close
    };

    [RelayCommand]
    private Task RunActionAsync(System.Threading.CancellationToken cancellationToken) => RunAsync(_action, cancellationToken);

    [RelayCommand]
    private Task RunSecondaryActionAsync(System.Threading.CancellationToken cancellationToken) =>
        _secondaryAction is { } action ? RunAsync(action, cancellationToken) : Task.CompletedTask;

    [RelayCommand]
    private void Dismiss() => _dismiss();

    [RelayCommand]
    private void ToggleDetail() => IsDetailExpanded = !IsDetailExpanded;

    [RelayCommand]
    private async Task CopyDetailAsync(System.Threading.CancellationToken cancellationToken)
    {
        await _clipboard.SetTextAsync(TechnicalDetail, false, cancellationToken);
        // Feedback is set only after the clipboard call completes, so if that call throws or is
        // cancelled the text stays unchanged.
        CopyFeedback = Strings.Common_Copied;
    }

    /// <summary>
    /// Close and any other kind count as available, since running them needs nothing beyond the
    /// dismiss callback.
    /// </summary>
    private bool IsAvailable(ErrorActionKind action) => action switch
    {
        ErrorActionKind.Retry => _retry is not null,
        ErrorActionKind.OpenSettings or ErrorActionKind.OpenJournal or ErrorActionKind.ContactSupport => _actions is not null,
        _ => true
    };

    private async Task RunAsync(ErrorActionKind action, System.Threading.CancellationToken cancellationToken)
    {
        // The dismiss callback runs before the action, so it has already been called when a retry
        // starts, even if the retry then fails.
        _dismiss();
        switch (action)
        {
            // The guard keeps a missing delegate from being invoked; Close and unmatched kinds
            // reach no case and only dismiss.
            case ErrorActionKind.Retry when _retry is not null:
                await _retry(cancellationToken);
                break;
            case ErrorActionKind.OpenSettings:
                _actions?.OpenSettings();
                break;
            case ErrorActionKind.OpenJournal:
                _actions?.OpenJournal();
                break;
            case ErrorActionKind.ContactSupport:
                _actions?.ContactSupport();
                break;
        }
    }
}
