namespace ZalvaRa.Presentation.Services;

/// <summary>File pickers for tunnel import, chosen by the user.</summary>
public interface IFilePicker
{
    /// <summary>Asks the user to choose a .conf file and returns its content, or <see langword="null" /> when cancelled.</summary>
    Task<PickedFile?> PickConfigurationFileAsync(CancellationToken cancellationToken);
}
