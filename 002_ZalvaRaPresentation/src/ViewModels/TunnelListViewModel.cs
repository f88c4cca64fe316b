/*
 * Mirrors MainViewModel as a list of rows: Rebuild makes one TunnelItemViewModel per entry of
 * Main.TunnelChoices whenever Main raises TunnelsChanged, and OnMainPropertyChanged updates rows
 * and commands as Main's state and permissions change. Replies from refresh and delete go to
 * Main.ApplyTunnels rather than straight into Items. The profile update either refreshes Main's
 * tunnels or hands Main a prompt request, depending on its outcome. Dispose detaches the two
 * handlers attached in the constructor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// The tunnel list: one row per configured tunnel of <see cref="MainViewModel"/>, each with its
/// connect, edit and delete actions, and the ways to add one (new, import, install key) and to
/// fetch the organization's newer configuration. What may be done is the service's word, read
/// from the main view model's permissions.
/// </summary>
public sealed partial class TunnelListViewModel : ObservableObject, IDisposable
{
    private readonly IServiceClient _service;
    private readonly INavigator _navigator;
    private readonly IDialogService _dialogs;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;
    /// <summary>
    /// Makes Dispose safe to call more than once.
    /// </summary>
    private bool _disposed;

    public TunnelListViewModel(
        MainViewModel main,
        IServiceClient service,
        INavigator navigator,
        IDialogService dialogs,
        IClipboardService clipboard,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);
        Main = main;
        _service = service;
        _navigator = navigator;
        _dialogs = dialogs;
        _clipboard = clipboard;
        _time = time;
        // The handlers are attached before Rebuild, so the rows exist as soon as the constructor
        // returns.
        Main.TunnelsChanged += OnTunnelsChanged;
        Main.PropertyChanged += OnMainPropertyChanged;
        Rebuild();
    }

    public MainViewModel Main { get; }

    /// <summary>The rows, in the service's order.</summary>
    public ObservableCollection<TunnelItemViewModel> Items { get; } = [];

    /// <summary>
    /// Items is replaced as a whole only in Rebuild, which raises this property.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>Shown while the organization has issued a key this install should take.</summary>
    public string? KeyNotice => Main.NeedsNewKey ? Strings.Tunnels_EnterNewKey : null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateProfileText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateProfileCommand))]
    private bool _isUpdatingProfile;

    public string UpdateProfileText => IsUpdatingProfile ? Strings.Tunnels_UpdatingProfile : Strings.Tunnels_UpdateProfile;

    /// <summary>The outcome of the last configuration update, or null before one.</summary>
    [ObservableProperty]
    private string? _resultText;

    [ObservableProperty]
    private bool _isResultError;

    [ObservableProperty]
    private ErrorViewModel? _error;

    /// <summary>Reloads the list from the service.</summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Clears a previous panel before the new attempt.
        Error = null;
        try
        {
            // The reply goes to Main, and the rows follow from Main's state.
            Main.ApplyTunnels(await _service.ListTunnelsAsync(cancellationToken));
        }
        catch (IpcClientException exception)
        {
            ShowError(exception, RefreshAsync);
        }
    }

    /// <summary>
    /// An empty id is passed here, while a row's edit command passes that tunnel's id.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private Task AddAsync(CancellationToken cancellationToken) => _navigator.OpenEditorAsync(string.Empty, cancellationToken);

    /// <summary>
    /// Each of these permissions is re-read when OnMainPropertyChanged sees Main raise it.
    /// </summary>
    private bool CanAdd() => Main.CanAddTunnels;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private void Import() => _navigator.OpenImport();

    private bool CanImport() => Main.CanImportTunnels;

    [RelayCommand(CanExecute = nameof(CanInstallKey))]
    private void InstallKey() => _navigator.OpenInstallKey();

    private bool CanInstallKey() => Main.CanImportInstallKey;

    /// <summary>Asks the service for a newer configuration of the installed profile.</summary>
    [RelayCommand(CanExecute = nameof(CanUpdateProfile))]
    private async Task UpdateProfileAsync(CancellationToken cancellationToken)
    {
        IsUpdatingProfile = true;
        Error = null;
        ResultText = null;
        try
        {
            var result = await _service.UpdateProfileAsync(cancellationToken);
            // When a key is offered, a second sentence is added after the outcome text.
            ResultText = result.OfferKey
                ? OutcomeMessages.Of(result) + " " + Strings.Tunnels_KeyOffer
                : OutcomeMessages.Of(result);
            IsResultError = !OutcomeMessages.IsSuccess(result);
            // Only these two outcomes change the stored tunnels, so other outcomes leave the list
            // alone.
            if (result.Outcome is "imported" or "updated")
            {
                await Main.RefreshTunnelsAsync(cancellationToken);
            }
            else if (result.Outcome == "update_pending")
            {
                // The update waits for the user's approval, which the prompt asks for.
                Main.RequestProfileUpdatePrompt(new ProfileUpdateOffer(result.Serial.GetValueOrDefault(), result.NoticeId, result.InterruptsTunnel));
            }
        }
        catch (IpcClientException exception)
        {
            // Retrying runs the whole update again.
            ShowError(exception, UpdateProfileAsync);
        }
        finally
        {
            IsUpdatingProfile = false;
        }
    }

    /// <summary>
    /// Also blocked while an update runs; IsUpdatingProfile notifies this command.
    /// </summary>
    private bool CanUpdateProfile() => Main.CanUpdateProfile && !IsUpdatingProfile;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unhooks the same handlers attached in the constructor, so Main no longer holds this view
        // model through them.
        Main.TunnelsChanged -= OnTunnelsChanged;
        Main.PropertyChanged -= OnMainPropertyChanged;
    }

    private async Task DeleteAsync(TunnelChoice choice, CancellationToken cancellationToken)
    {
        // The dialog names the tunnel. A declined dialog deletes nothing.
        var confirmed = await _dialogs.ConfirmAsync(
            new ConfirmationRequest(
                Strings.Tunnels_DeleteConfirmTitle,
                LocalizedFormat.Format(Strings.Tunnels_DeleteConfirmMessage, choice.DisplayName),
                Strings.Common_Delete,
                Strings.Common_Cancel,
                DangerousOperation: true),
            cancellationToken);
        if (confirmed)
        {
            await DeleteConfirmedAsync(choice.Id, cancellationToken);
        }
    }

    private async Task DeleteConfirmedAsync(string id, CancellationToken cancellationToken)
    {
        Error = null;
        try
        {
            // The service answers with the list left, which replaces the shown one at once.
            Main.ApplyTunnels(await _service.DeleteTunnelAsync(id, cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // The retry deletes without asking again: the user already confirmed.
            ShowError(exception, token => DeleteConfirmedAsync(id, token));
        }
    }

    private void Rebuild()
    {
        // Rows and their commands are made anew each time, never updated in place.
        Items.Clear();
        foreach (var choice in Main.TunnelChoices)
        {
            // The toggle reads the row's state when it runs, so a row keeps its commands while
            // the connection comes and goes.
            TunnelItemViewModel? item = null;
            // The lambdas capture item, which is assigned below before a row can run a command. An
            // active row disconnects, and any other row connects to its own tunnel.
            var toggle = new AsyncRelayCommand(
                token => item!.IsActive ? Main.DisconnectAsync(token) : Main.ConnectToAsync(choice.Id, token),
                () => !Main.IsBusy && (item!.IsActive ? Main.CanDisconnect : Main.CanConnect));
            // Locked tunnels can be neither edited nor deleted, whatever Main allows.
            var edit = new AsyncRelayCommand(
                token => _navigator.OpenEditorAsync(choice.Id, token),
                () => Main.CanEditTunnels && !choice.IsLocked);
            var delete = new AsyncRelayCommand(
                token => DeleteAsync(choice, token),
                () => Main.CanDeleteTunnels && !choice.IsLocked);
            // The initial state comes from Main. OnMainPropertyChanged keeps it current
            // afterwards.
            item = new TunnelItemViewModel(choice, toggle, edit, delete) { IsActive = IsActive(choice.Id) };
            Items.Add(item);
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// A row is active only while a connection is active and its id equals Main.ActiveTunnel
    /// ordinally.
    /// </summary>
    private bool IsActive(string id)
        => Main.IsConnectionActive && string.Equals(id, Main.ActiveTunnel, StringComparison.Ordinal);

    private void OnTunnelsChanged(object? sender, EventArgs e) => Rebuild();

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A state or active-tunnel change moves the active mark, so each row's IsActive is
            // recomputed and its toggle re-checked.
            case nameof(MainViewModel.VisualState):
            case nameof(MainViewModel.ActiveTunnel):
                foreach (var item in Items)
                {
                    item.IsActive = IsActive(item.Id);
                    item.ToggleCommand.NotifyCanExecuteChanged();
                }

                break;
            // These inputs feed the row commands' CanExecute, so all three commands of every row
            // are re-checked.
            case nameof(MainViewModel.CanConnect):
            case nameof(MainViewModel.CanDisconnect):
            case nameof(MainViewModel.IsBusy):
            case nameof(MainViewModel.CanEditTunnels):
            case nameof(MainViewModel.CanDeleteTunnels):
                foreach (var item in Items)
                {
                    item.ToggleCommand.NotifyCanExecuteChanged();
                    item.EditCommand.NotifyCanExecuteChanged();
                    item.DeleteCommand.NotifyCanExecuteChanged();
                }

                break;
            case nameof(MainViewModel.CanAddTunnels):
                AddCommand.NotifyCanExecuteChanged();
                break;
            case nameof(MainViewModel.CanImportTunnels):
                ImportCommand.NotifyCanExecuteChanged();
                break;
            case nameof(MainViewModel.CanImportInstallKey):
                InstallKeyCommand.NotifyCanExecuteChanged();
                break;
            case nameof(MainViewModel.CanUpdateProfile):
                UpdateProfileCommand.NotifyCanExecuteChanged();
                break;
            // KeyNotice reads Main.NeedsNewKey, so it is raised here.
            case nameof(MainViewModel.NeedsNewKey):
                OnPropertyChanged(nameof(KeyNotice));
                break;
        }
    }

    private void ShowError(IpcClientException exception, Func<CancellationToken, Task> retry)
    {
        // Declared first so the dismiss lambda can compare against this very panel.
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(ErrorMapper.FromException(exception, _time.GetUtcNow()), _clipboard, retry, () =>
        {
            // An older panel being dismissed does not clear a newer panel that replaced it.
            if (ReferenceEquals(Error, panel))
            {
                Error = null;
            }
        });
        Error = panel;
    }
}
