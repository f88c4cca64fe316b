namespace ZalvaRa.Presentation.Services;

/// <summary>Confirmation dialogs invoked from the presentation layer.</summary>
public interface IDialogService
{
    /// <summary>Asks the user to confirm a sensitive action and returns the decision.</summary>
    Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken);

    /// <summary>Shows a dialog with a single acknowledgment action.</summary>
    /// <param name="title">Dialog heading.</param>
    /// <param name="message">Body text.</param>
    /// <param name="okText">Text of the acknowledgment action.</param>
    /// <param name="cancellationToken">Token abandoning the wait for the user's response.</param>
    /// <returns><see langword="true" /> when the dialog was shown; <see langword="false" /> when it was cancelled.</returns>
    Task<bool> AcknowledgeAsync(
        string title,
        string message,
        string okText,
        CancellationToken cancellationToken);
}
