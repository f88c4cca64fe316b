using System.Text;
using System.Windows;
using Microsoft.Win32;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.App.Services;

/// <summary>The system's open-file dialog for a tunnel configuration, read as UTF-8 text.</summary>
internal sealed class WpfFilePicker : IFilePicker
{
    private readonly Func<Window?> _owner;

    /// <param name="owner">Read on each pick, because the window is created after this service.</param>
    public WpfFilePicker(Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    public async Task<PickedFile?> PickConfigurationFileAsync(CancellationToken cancellationToken)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Import_FileDialogTitle,
            Filter = Strings.Import_FileDialogFilter,
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(_owner()) != true)
        {
            return null;
        }

        var content = await File.ReadAllTextAsync(dialog.FileName, Encoding.UTF8, cancellationToken);
        return new PickedFile(Path.GetFileName(dialog.FileName), content);
    }
}
