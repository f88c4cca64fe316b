namespace ZalvaRa.Presentation.Services;

/// <summary>
/// A file the user chose through the system picker, already read into the Presentation process.
/// The service process cannot see a file chosen here, so the bytes travel over the pipe.
/// </summary>
/// <param name="FileName">The file's name without its directory, used to name the tunnel.</param>
/// <param name="Content">The file's UTF-8 text.</param>
public sealed record PickedFile(
    string FileName,
    string Content)
{
    /// <summary>Names the file but masks its content, which may hold keys.</summary>
    public override string ToString() => $"PickedFile {{ FileName = {FileName}, Content = **** }}";
}
