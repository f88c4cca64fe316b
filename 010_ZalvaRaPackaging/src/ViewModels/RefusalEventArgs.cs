namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// A refusal: the message to show and the code of the answer.
/// </summary>
public sealed class RefusalEventArgs(string message, string code) : EventArgs
{
    /// <summary>
    /// The message shown to the operator; Code carries the answer's code.
    /// </summary>
    public string Message { get; } = message;
    public string Code { get; } = code;
}
