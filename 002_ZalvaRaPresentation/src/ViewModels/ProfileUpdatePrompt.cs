using ZalvaRa.Ipc.Client;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Lets the operator act on an inbound profile update from wherever it happens to be
/// noticed — the window may not even be open.
/// </summary>
/// <remarks>
/// Only one prompt chain runs at a time; offers raised while it is showing are ignored.
/// <see cref="Completion"/> is what a test awaits instead.
/// </remarks>
public sealed class ProfileUpdatePrompt : IDisposable
{
    /// <summary>
    /// Caps how many chained offers one prompt chain shows, so a steady stream of newer updates
    /// ends after three dialogs; any offer still pending after the third apply is dropped.
    /// </summary>
    private const int MaxShownInARow = 3;

    private readonly MainViewModel _main;
    private readonly IServiceClient _service;
    private readonly IDialogService _dialogs;
    private bool _isShowing;

    /// <summary>
    /// The in-flight prompt chain — already completed while nothing is shown.
    /// Mutable: each prompt replaces it with its own chain.
    /// </summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>Wires the prompt to the main presenter's offers.</summary>
    public ProfileUpdatePrompt(MainViewModel main, IServiceClient service, IDialogService dialogs)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(dialogs);

        _main = main;
        _service = service;
        _dialogs = dialogs;
        _main.ProfileUpdatePromptRequested += OnRequested;
    }

    /// <inheritdoc />
    public void Dispose() => _main.ProfileUpdatePromptRequested -= OnRequested;

    private void OnRequested(object? sender, ProfileUpdateOffer offer)
    {
        // Offers arriving while a dialog is open are dropped, because the running chain already
        // re-offers whatever the daemon reports as newer.
        if (!_isShowing)
        {
            Completion = ShowAsync(offer, CancellationToken.None);
        }
    }

    private async Task ShowAsync(ProfileUpdateOffer offer, CancellationToken cancellationToken)
    {
        // Set before the first await, so an offer raised while the dialog is open sees the flag
        // and is ignored.
        _isShowing = true;
        try
        {
            ProfileUpdateOffer? current = offer;
            var shown = 0;
            while (current is not null && shown < MaxShownInARow)
            {
                var message = current.InterruptsTunnel
                    ? Strings.ProfileUpdate_MessageInterrupts
                    : Strings.ProfileUpdate_Message;

                var accepted = await _dialogs.AcknowledgeAsync(
                    Strings.ProfileUpdate_Title, message, Strings.Common_Ok, cancellationToken);
                if (!accepted)
                {
                    return; // declined — the operator runs it by hand when convenient
                }

                // A null result ends the loop: the offer was applied, failed, or needs no
                // follow-up.
                current = await ApplyAsync(current, cancellationToken);
                shown++;
            }
        }
        finally
        {
            // Cleared on decline, completion and exceptions alike; otherwise every later offer
            // would be ignored.
            _isShowing = false;
        }
    }

    private async Task<ProfileUpdateOffer?> ApplyAsync(
        ProfileUpdateOffer offer, CancellationToken cancellationToken)
    {
        try
        {
            // Echoing the interruption answer is what keeps acknowledgement from becoming an
            // implicit second consent.
            var result = await _service.ApplyProfileUpdateAsync(
                new Ipc.Messages.ApplyProfileUpdateRequest
                {
                    Serial = offer.Serial,
                    NoticeId = offer.NoticeId,
                    AcknowledgesInterruption = offer.InterruptsTunnel,
                },
                cancellationToken);

            _main.NotifyProfileUpdateApplied(result);

            if (result.Outcome == "update_changed")
            {
                // A newer profile arrived while this one was being confirmed, and the daemon
                // deliberately did not apply it — offer what is actually pending now.
                return new ProfileUpdateOffer(result.Serial.GetValueOrDefault(), result.NoticeId, result.InterruptsTunnel);
            }

            if (result.Outcome == "updated")
            {
                // The tunnel list is reloaded only when the daemon reports the update as applied.
                await _main.RefreshTunnelsAsync(cancellationToken);
            }
        }
        catch (IpcClientException ex)
        {
            // The failure goes to the main presenter with a retry that re-applies this same offer;
            // returning null stops the chain meanwhile.
            _main.ReportFailure(ex, token => ApplyAsync(offer, token));
        }

        return null;
    }
}
