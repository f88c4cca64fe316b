namespace ZalvaRa.Presentation.Services;

/// <summary>Typed clipboard access for secrets, public keys and removable values.</summary>
public interface IClipboardService
{
    /// <summary>Places text on the clipboard, marking sensitive material removable from history.</summary>
    Task SetTextAsync(string text, bool sensitive, CancellationToken cancellationToken);

    /// <summary>Reads text currently on the clipboard, or <see langword="null" /> when empty.</summary>
    Task<string?> GetTextAsync(CancellationToken cancellationToken);
}
