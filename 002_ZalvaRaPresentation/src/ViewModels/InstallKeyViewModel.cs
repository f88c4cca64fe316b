using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// The key being typed. Its text never shows in <see cref="ToString"/>, so formatting the entry
/// cannot leak the key.
/// </summary>
public sealed partial class KeyEntry : ObservableObject
{
    [ObservableProperty]
    private string _value = string.Empty;

    /// <summary>Drops the typed key.</summary>
    public void Clear() => Value = string.Empty;

    public override string ToString() => "KeyEntry { Value = **** }";
}

/// <summary>
/// Install key: the user types the installation key their organization gave them, and the
/// service fetches and installs the configuration it opens. The outcome is told in one sentence.
/// </summary>
public sealed partial class InstallKeyViewModel : ObservableObject
{
    private readonly IServiceClient _service;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    private readonly INavigator _navigator;

    public InstallKeyViewModel(IServiceClient service, IClipboardService clipboard, TimeProvider time, INavigator navigator)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(navigator);
        _service = service;
        _clipboard = clipboard;
        _time = time;
        _navigator = navigator;
        Entry.PropertyChanged += (_, _) => OnEntryChanged();
    }

    /// <summary>Raised after the service installed the key's configuration.</summary>
    public event EventHandler<ProfileResult>? Imported;

    /// <summary>The typed key; cleared after a successful install and when the page is left.</summary>
    public KeyEntry Entry { get; } = new();

    /// <summary>What is wrong with the key as typed so far; empty while it may still become a key.</summary>
    [ObservableProperty]
    private string _feedback = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportText))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private bool _isBusy;

    /// <summary>The outcome of the last install, or null before one.</summary>
    [ObservableProperty]
    private string? _resultText;

    [ObservableProperty]
    private bool _isResultError;

    [ObservableProperty]
    private ErrorViewModel? _error;

    public string ImportText => IsBusy ? Strings.InstallKey_Importing : Strings.InstallKey_Import;

    /// <summary>The key goes to the service only once it checks out as a whole key.</summary>
    private bool CanImport() => !IsBusy && InstallKey.Inspect(Entry.Value) == InstallKeyInputStatus.Valid;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        ResultText = null;
        try
        {
            var result = await _service.ImportInstallKeyAsync(Entry.Value, cancellationToken);
            ResultText = OutcomeMessages.Of(result);
            IsResultError = !OutcomeMessages.IsSuccess(result);
            if (!IsResultError)
            {
                // The key has done its work; it does not stay in the field.
                Entry.Clear();
                Imported?.Invoke(this, result);
            }
        }
        catch (IpcClientException exception)
        {
            ErrorViewModel? panel = null;
            panel = new ErrorViewModel(ErrorMapper.FromException(exception, _time.GetUtcNow()), _clipboard, ImportAsync,
                () => { if (ReferenceEquals(Error, panel)) Error = null; });
            Error = panel;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back() => _navigator.ShowTunnels();

    private void OnEntryChanged()
    {
        Feedback = InstallKey.Inspect(Entry.Value) switch
        {
            InstallKeyInputStatus.InvalidCharacter => Strings.Activation_KeyInvalidCharacter,
            InstallKeyInputStatus.TooLong => Strings.Activation_KeyTooLong,
            InstallKeyInputStatus.WrongKeyOrProduct => Strings.Profile_KeyWrongProduct,
            _ => string.Empty,
        };
        ImportCommand.NotifyCanExecuteChanged();
    }
}
