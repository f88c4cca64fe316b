namespace ZalvaRa.Presentation.Services;

/// <summary>
/// DangerousOperation marks a confirmation whose action should be shown as destructive.
/// </summary>
public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string ConfirmText,
    string CancelText,
    bool DangerousOperation = false)
{
    /// <summary>The dialog's name for <see cref="DangerousOperation"/>.</summary>
    public bool IsDestructive => DangerousOperation;
}
