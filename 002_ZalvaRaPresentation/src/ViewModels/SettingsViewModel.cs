using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Drives the settings page. It distinguishes the two places preferences live: personal settings are
/// stored on this computer, while the connection and startup toggles are stored by the service and can
/// be read only (locked by policy or not allowed to be changed).
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IServiceClient _service;
    private readonly IUserPreferencesStore _store;
    private readonly IClipboardService _clipboard;
    private readonly TimeProvider _time;

    // Set while a page value is being applied (on load and when the service rejects a change), so the
    // change handlers do not immediately write the value back.
    private bool _applying;

    // The language the last load produced, so a changed choice can be told apart from the loaded one
    // and the user knows a restart is needed.
    private string _loadedLanguage = "system";

    /// <param name="service">Reads and writes the service-held machine settings.</param>
    /// <param name="preferences">Persists the settings stored on this computer.</param>
    /// <param name="clipboard">Copies a diagnostic reference to the clipboard.</param>
    /// <param name="time">Supplies the clock used when an error has to be shown.</param>
    public SettingsViewModel(
        IServiceClient service,
        IUserPreferencesStore preferences,
        IClipboardService clipboard,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(time);

        _service = service;
        _store = preferences;
        _clipboard = clipboard;
        _time = time;

        // The choices are known up front, so the pickers are usable even before the settings have been
        // loaded.
        Languages = new ReadOnlyCollection<PreferenceOption>(new[]
        {
            new PreferenceOption("system", Strings.Settings_LanguageSystem),
            new PreferenceOption("fr-CA", Strings.Settings_LanguageFrench),
            new PreferenceOption("en", Strings.Settings_LanguageEnglish),
        });
        Themes = new ReadOnlyCollection<PreferenceOption>(new[]
        {
            new PreferenceOption("system", Strings.Settings_ThemeSystem),
            new PreferenceOption("light", Strings.Settings_ThemeLight),
            new PreferenceOption("dark", Strings.Settings_ThemeDark),
        });

        AutoConnectDetail = Strings.Settings_AutoConnectNoTunnel;

        // Show the defaults at once; LoadAsync reads the real values a moment later.
        ApplyPreferences(UserPreferences.Default);
    }

    /// <summary>Raised after a personal setting is saved, so the application can re-apply it.</summary>
    public event EventHandler<UserPreferences>? PreferencesChanged;

    /// <summary>
    /// Gets or sets the routes an error's action runs through. The app sets this when it wires the
    /// page.
    /// </summary>
    public IErrorActionHandler? ErrorActions { get; set; }

    /// <summary>Gets the language choices.</summary>
    public IReadOnlyList<PreferenceOption> Languages { get; }

    /// <summary>Gets the theme choices.</summary>
    public IReadOnlyList<PreferenceOption> Themes { get; }

    /// <summary>Gets the personal settings as the page currently shows them.</summary>
    public UserPreferences Preferences => new()
    {
        Language = Language,
        Theme = Theme,
        NotifyConnection = NotifyConnection,
        NotifyConnectionLoss = NotifyConnectionLoss,
        NotifyErrors = NotifyErrors,
    };

    // ------------------------------------------------------------------------------------------
    // Machine settings
    // ------------------------------------------------------------------------------------------

    /// <summary>Gets or sets a value indicating whether the machine settings have been read from the service.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAutoConnect))]
    [NotifyPropertyChangedFor(nameof(CanChangeStartWithWindows))]
    [NotifyPropertyChangedFor(nameof(AutoConnectLockedReason))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsLockedReason))]
    private bool _isMachineSettingsLoaded;

    /// <summary>Gets or sets a value indicating whether the service allows machine settings changes at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAutoConnect))]
    [NotifyPropertyChangedFor(nameof(CanChangeStartWithWindows))]
    [NotifyPropertyChangedFor(nameof(AutoConnectLockedReason))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsLockedReason))]
    private bool _canChangeMachineSettings;

    /// <summary>Gets or sets a value indicating whether a save is in progress.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAutoConnect))]
    [NotifyPropertyChangedFor(nameof(CanChangeStartWithWindows))]
    private bool _isSaving;

    /// <summary>Gets or sets a value indicating whether the service restores the last tunnel when it starts.</summary>
    [ObservableProperty]
    private bool _autoConnect;

    /// <summary>Gets or sets a value indicating whether managed settings fix auto connect.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAutoConnect))]
    [NotifyPropertyChangedFor(nameof(AutoConnectLockedReason))]
    private bool _isAutoConnectLocked;

    /// <summary>Gets the line showing which tunnel will be restored, or that there is none.</summary>
    [ObservableProperty]
    private string _autoConnectDetail = null!;

    /// <summary>Gets or sets a value indicating whether the connection is restored when Windows starts.</summary>
    [ObservableProperty]
    private bool _startWithWindows;

    /// <summary>Gets or sets a value indicating whether managed settings fix start with Windows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeStartWithWindows))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsLockedReason))]
    private bool _isStartWithWindowsLocked;

    /// <summary>Gets a value indicating whether the auto-connect toggle can be changed.</summary>
    public bool CanChangeAutoConnect =>
        IsMachineSettingsLoaded && CanChangeMachineSettings && !IsAutoConnectLocked && !IsSaving;

    /// <summary>Gets a value indicating whether the start-with-Windows toggle can be changed.</summary>
    public bool CanChangeStartWithWindows =>
        IsMachineSettingsLoaded && CanChangeMachineSettings && !IsStartWithWindowsLocked && !IsSaving;

    /// <summary>Gets why the auto-connect setting cannot be changed, or null when it can.</summary>
    public string? AutoConnectLockedReason => LockedReason(IsAutoConnectLocked);

    /// <summary>Gets why the start-with-Windows setting cannot be changed, or null when it can.</summary>
    public string? StartWithWindowsLockedReason => LockedReason(IsStartWithWindowsLocked);

    // ------------------------------------------------------------------------------------------
    // Personal settings
    // ------------------------------------------------------------------------------------------

    /// <summary>Gets or sets the language. Changing it takes effect only after the application restarts.</summary>
    [ObservableProperty]
    private string _language = "system";

    /// <summary>Gets or sets the theme.</summary>
    [ObservableProperty]
    private string _theme = "system";

    /// <summary>Gets or sets a value indicating whether connection notifications are shown.</summary>
    [ObservableProperty]
    private bool _notifyConnection;

    /// <summary>Gets or sets a value indicating whether connection-loss notifications are shown.</summary>
    [ObservableProperty]
    private bool _notifyConnectionLoss;

    /// <summary>Gets or sets a value indicating whether error notifications are shown.</summary>
    [ObservableProperty]
    private bool _notifyErrors;

    /// <summary>Gets or sets a value indicating whether the last language choice needs a restart to take effect.</summary>
    [ObservableProperty]
    private bool _isRestartNeeded;

    /// <summary>
    /// Gets or sets the panel shown above the settings form, or null. Reading or saving the
    /// settings is a background call, so a failure has to be visible in place instead of left
    /// as an <see cref="IpcClientException"/> nobody watches.
    /// </summary>
    [ObservableProperty]
    private ErrorViewModel? _error;

    /// <summary>
    /// Loads the personal settings from this computer and the machine settings from the service, showing
    /// an error panel when the machine call fails.
    /// </summary>
    /// <param name="cancellationToken">Cancels the load.</param>
    /// <returns>A task that completes when the page has been populated.</returns>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        var preferences = await _store.LoadAsync(cancellationToken);
        // Recorded before ApplyPreferences so that a later language change is compared with what
        // was actually loaded.
        _loadedLanguage = preferences.Language;
        ApplyPreferences(preferences);
        // A load resets the restart notice, since the shown language now matches the loaded one.
        IsRestartNeeded = false;

        // Personal settings are applied before the service call, so they show even when the
        // service cannot be reached.
        await LoadMachineAsync(cancellationToken);
    }

    /// <summary>Reloads the settings from the service and from this computer.</summary>
    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    // ------------------------------------------------------------------------------------------
    // Saving
    // ------------------------------------------------------------------------------------------

    private void SavePreferencesOnChange()
    {
        // Skips saving while values are applied from a load, so loading never writes the store
        // back.
        if (_applying)
        {
            return;
        }

        _ = SavePreferencesAsync(CancellationToken.None);
    }

    private async Task SavePreferencesAsync(CancellationToken cancellationToken)
    {
        // The values are captured before the await, so a retry started later saves what the page
        // shows at that moment, not this snapshot.
        var preferences = Preferences;

        try
        {
            await _store.SaveAsync(preferences, cancellationToken);
            // Only the panel for a failed personal save is cleared; a service error shown at the
            // same time stays.
            if (Error?.Code == "preferences_not_saved")
            {
                // The change that failed was written now, so the panel saying it was not would be
                // wrong. Any other panel is a different problem and stays.
                Error = null;
            }

            // Raised only after a successful save, so the app never applies a setting that was not
            // stored.
            PreferencesChanged?.Invoke(this, preferences);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This is a save triggered by toggling a setting, so there is no response code of the
            // service's to look up. Built directly rather than faked into a response.
            ShowError(
                ErrorMapper.FromCode("preferences_not_saved", _time.GetUtcNow(), null, exception.GetType().Name),
                SavePreferencesAsync);
        }
    }

    private async Task LoadMachineAsync(CancellationToken cancellationToken)
    {
        try
        {
            ApplyMachine(await _service.GetSettingsAsync(cancellationToken));

            // A successful reload clears the service's panel, but not the preferences one, which
            // belongs to the save that preceded it.
            if (Error is { } panel && panel.Code != "preferences_not_saved")
            {
                Error = null;
            }
        }
        catch (IpcClientException exception)
        {
            // Clearing this disables both machine toggles and turns off the "change not allowed"
            // reason until a load succeeds.
            IsMachineSettingsLoaded = false;
            ShowError(ErrorMapper.FromException(exception, _time.GetUtcNow()), LoadMachineAsync);
        }
    }

    private async Task SaveMachineAsync(SaveSettingsRequest request, CancellationToken cancellationToken)
    {
        // IsSaving disables both machine toggles until the call ends, so a second change cannot
        // start a save while one is in flight; finally clears it on every path.
        IsSaving = true;

        try
        {
            ApplyMachine(await _service.SaveSettingsAsync(request, cancellationToken));
        }
        catch (IpcClientException exception) when (exception.Code == "setting_locked")
        {
            // Managed state changed behind the page: re-read the machine settings, which restates the
            // fix and puts the real values in place.
            await ReloadAfterLockAsync(request, cancellationToken);
        }
        catch (IpcClientException exception)
        {
            // Any other failure puts the toggle back to the value before the change, so the page
            // does not show a setting the service never stored.
            Revert(request);
            ShowError(
                ErrorMapper.FromException(exception, _time.GetUtcNow()),
                cancel => SaveMachineAsync(request, cancel));
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task ReloadAfterLockAsync(SaveSettingsRequest request, CancellationToken cancellationToken)
    {
        try
        {
            ApplyMachine(await _service.GetSettingsAsync(cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // If the reload also fails, the page has no service values to show, so the toggle is
            // flipped back and the retry reloads instead of saving again.
            Revert(request);
            ShowError(ErrorMapper.FromException(exception, _time.GetUtcNow()), LoadMachineAsync);
        }
    }

    private void Revert(SaveSettingsRequest request)
    {
        // Revert sets the toggles while applying, so flipping a value back does not fire a second
        // save that would undo the revert.
        _applying = true;
        try
        {
            if (request.AutoConnect is { } autoConnect)
            {
                // A request carries only the toggle that changed, so only that one is flipped
                // back; the other field is null and its toggle is left alone.
                AutoConnect = !autoConnect;
            }

            if (request.StartWithWindows is { } startWithWindows)
            {
                StartWithWindows = !startWithWindows;
            }
        }
        finally
        {
            _applying = false;
        }
    }

    private void ApplyMachine(MachineSettings settings)
    {
        // Applying service values must not trigger OnAutoConnectChanged or
        // OnStartWithWindowsChanged, or every load would be written straight back to the service.
        _applying = true;
        try
        {
            AutoConnect = settings.AutoConnect;
            IsAutoConnectLocked = settings.AutoConnectLocked;
            StartWithWindows = settings.StartWithWindows;
            IsStartWithWindowsLocked = settings.StartWithWindowsLocked;
            CanChangeMachineSettings = settings.CanChange;

            // An empty tunnel name is treated like null, so the line shows that no tunnel will be
            // restored.
            AutoConnectDetail = settings.LastTunnelName is { Length: > 0 } name
                ? LocalizedFormat.Format(Strings.Settings_AutoConnectTunnel, name)
                : Strings.Settings_AutoConnectNoTunnel;

            // Set last, inside the applying block, so the toggles only become changeable once
            // every locked flag and CanChange value is already in place.
            IsMachineSettingsLoaded = true;
        }
        finally
        {
            _applying = false;
        }
    }

    private void ApplyPreferences(UserPreferences preferences)
    {
        // Without this, each assignment below would run its change handler and save the
        // preferences once per field during a load.
        _applying = true;
        try
        {
            Language = preferences.Language;
            Theme = preferences.Theme;
            NotifyConnection = preferences.NotifyConnection;
            NotifyConnectionLoss = preferences.NotifyConnectionLoss;
            NotifyErrors = preferences.NotifyErrors;
        }
        finally
        {
            _applying = false;
        }
    }

    private string? LockedReason(bool isLocked)
    {
        // A policy lock takes precedence over the service refusing all changes, so a locked toggle
        // always shows the organization reason.
        if (isLocked)
        {
            return Strings.Common_ManagedByOrganization;
        }

        // The "not allowed" reason is given only after a successful load; before that
        // CanChangeMachineSettings is false merely because nothing has been read.
        if (IsMachineSettingsLoaded && !CanChangeMachineSettings)
        {
            return Strings.Settings_ChangeNotAllowed;
        }

        return null;
    }

    private void ShowError(UserError error, Func<CancellationToken, Task> retry)
    {
        // Declared before construction so the dismiss lambda can compare against the instance it
        // belongs to.
        ErrorViewModel? panel = null;
        // The dismiss callback clears the panel only while it is still the one shown, so
        // dismissing an older panel after a newer error replaced it leaves the newer one in place.
        panel = new ErrorViewModel(error, _clipboard, retry, () =>
        {
            if (ReferenceEquals(Error, panel))
            {
                Error = null;
            }
        }, ErrorActions);

        Error = panel;
    }

    // ------------------------------------------------------------------------------------------
    // Change handlers
    // ------------------------------------------------------------------------------------------

    partial void OnAutoConnectChanged(bool value)
    {
        if (_applying)
        {
            return;
        }

        // Fire and forget: failures are turned into the error panel inside SaveMachineAsync, and
        // None is passed because the save is not tied to the page's lifetime.
        _ = SaveMachineAsync(new SaveSettingsRequest { AutoConnect = value }, CancellationToken.None);
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_applying)
        {
            return;
        }

        _ = SaveMachineAsync(new SaveSettingsRequest { StartWithWindows = value }, CancellationToken.None);
    }

    partial void OnLanguageChanged(string value)
    {
        if (_applying)
        {
            return;
        }

        // Ordinal comparison against the loaded value: choosing the loaded language again clears
        // the restart notice.
        IsRestartNeeded = !string.Equals(value, _loadedLanguage, StringComparison.Ordinal);
        _ = SavePreferencesAsync(CancellationToken.None);
    }

    partial void OnThemeChanged(string value) => SavePreferencesOnChange();

    partial void OnNotifyConnectionChanged(bool value) => SavePreferencesOnChange();

    partial void OnNotifyConnectionLossChanged(bool value) => SavePreferencesOnChange();

    partial void OnNotifyErrorsChanged(bool value) => SavePreferencesOnChange();
}
