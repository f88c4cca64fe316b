using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// View model for displaying a tunnel in the list.
/// </summary>
public sealed partial class TunnelItemViewModel : ObservableObject
{
    /// <summary>Gets the unique tunnel identifier.</summary>
    public string Id { get; }

    /// <summary>Gets the display name.</summary>
    public string Name { get; }

    /// <summary>Indicates if the tunnel is managed by a profile source (read-only).</summary>
    public bool IsLocked { get; }

    /// <summary>Localized text shown when the tunnel is managed by a profile (empty when not locked).</summary>
    public string LockedText => IsLocked ? Strings.Common_ManagedByOrganization : string.Empty;

    /// <summary>Gets or sets whether this tunnel is connected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(ToggleText), nameof(ToggleHelp))]
    private bool _isActive;

    /// <summary>Localized indication that the tunnel is connected; empty when idle.</summary>
    public string StatusText => IsActive ? Strings.Status_Connected : string.Empty;

    /// <summary>Primary row action label ("Connect" or "Disconnect").</summary>
    public string ToggleText => IsActive ? Strings.Main_Disconnect : Strings.Main_Connect;

    /// <summary>Accessibility text for the connect/disconnect button.</summary>
    public string ToggleHelp => LocalizedFormat.Format(IsActive ? Strings.Tunnels_DisconnectNamed : Strings.Tunnels_ConnectNamed, Name);

    /// <summary>Accessibility text for the edit button.</summary>
    public string EditHelp => LocalizedFormat.Format(Strings.Tunnels_EditNamed, Name);

    /// <summary>Accessibility text for the delete button.</summary>
    public string DeleteHelp => LocalizedFormat.Format(Strings.Tunnels_DeleteNamed, Name);

    /// <summary>Gets the command for toggling tunnel connection state.</summary>
    public IAsyncRelayCommand ToggleCommand { get; }

    /// <summary>Gets the command for editing this tunnel.</summary>
    public IAsyncRelayCommand EditCommand { get; }

    /// <summary>Gets the command for deleting this tunnel.</summary>
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TunnelItemViewModel"/> class.
    /// </summary>
    /// <param name="choice">Tunnel descriptor.</param>
    /// <param name="toggleCommand">Connect or disconnect command.</param>
    /// <param name="editCommand">Edit command.</param>
    /// <param name="deleteCommand">Delete command.</param>
    public TunnelItemViewModel(
        TunnelChoice choice,
        IAsyncRelayCommand toggleCommand,
        IAsyncRelayCommand editCommand,
        IAsyncRelayCommand deleteCommand)
    {
        // Guards only the descriptor; the three commands are stored without a null check, so a
        // null command reaches the binding as is.
        ArgumentNullException.ThrowIfNull(choice);
        // Id, Name and IsLocked are copied once here and never refreshed, so a renamed or newly
        // locked tunnel needs a new item rather than an update to this one.
        Id = choice.Id;
        Name = choice.DisplayName;
        // LockedText is computed from this value, and since it never changes no change
        // notification is raised for it.
        IsLocked = choice.IsLocked;
        // The commands are supplied by the caller, so this item does not decide whether an action
        // may run; connecting, editing or deleting a locked tunnel is left to the commands passed
        // in.
        ToggleCommand = toggleCommand;
        EditCommand = editCommand;
        DeleteCommand = deleteCommand;
    }
}
