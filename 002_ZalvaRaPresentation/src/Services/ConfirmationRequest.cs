namespace ZalvaRa.Presentation.Services;

/// <summary>
/// IsDestructive marks a confirmation whose action should be shown as destructive.
/// </summary>
public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string ConfirmText,
    string CancelText,
    bool IsDestructive);
