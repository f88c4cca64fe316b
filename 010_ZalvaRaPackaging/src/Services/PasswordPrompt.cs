namespace ZalvaRa.Packaging.Services;

/// <summary>
/// What to say when it is time to be asked for a password.
/// </summary>
public sealed record PasswordPrompt(string Title, string Message, bool AskConfirmation);
