/*
 * Builds every panel view model once in the constructor and switches CurrentPage between them in
 * response to sidebar commands, tray requests and error actions. The panels share one service
 * client, clipboard and time provider, and most of them also receive MainViewModel. The editor,
 * import and install-key pages are instead created fresh each time they open. When the shell
 * navigates away from one of those pages, Leave unhooks and disposes or clears it. A tunnel stored
 * from the editor or importer becomes the selection only if nothing was selected, and Dispose
 * tears down the current page, both constructor subscriptions and most long-lived panels.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Preferences;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>The application window: a sidebar switching between panels. Pure navigation, no I/O of its own.</summary>
public sealed partial class ShellViewModel : ObservableObject, INavigator, IErrorActionHandler, IDisposable
{
    private readonly IServiceClient _service;
    private readonly IClipboardService _clipboard;
    private readonly IDialogService _dialogs;
    private readonly IFilePicker _files;
    private readonly IKeyPairGenerator _keys;
    private readonly TimeProvider _time;

    public ShellViewModel(
        IServiceClient service,
        IUiDispatcher dispatcher,
        IClipboardService clipboard,
        IDialogService dialogs,
        IFilePicker files,
        IKeyPairGenerator keys,
        IThemeService theme,
        TimeProvider time,
        IUserPreferencesStore preferences,
        string productName,
        SupportContact? support = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);

        _service = service;
        _clipboard = clipboard;
        _dialogs = dialogs;
        _files = files;
        _keys = keys;
        _time = time;
        ProductName = productName;

        // Main is built first because Home, Statistics, Journal, Tunnels, Tray, Support and
        // ProfileUpdate all take it. Setting ErrorActions to this sends their error actions back
        // through the IErrorActionHandler methods below.
        Main = new MainViewModel(service, dispatcher, clipboard, time) { ErrorActions = this };
        Home = new HomeViewModel(Main);
        Statistics = new StatisticsViewModel(Main, service, clipboard, time) { ErrorActions = this };
        Journal = new JournalViewModel(service, dispatcher, clipboard, time, Main) { ErrorActions = this };
        Settings = new SettingsViewModel(service, preferences, clipboard, time) { ErrorActions = this };
        Tunnels = new TunnelListViewModel(Main, service, this, dialogs, clipboard, time);
        Tray = new TrayViewModel(Main, theme, productName, time);
        // These two subscriptions are the ones Dispose removes; any new constructor subscription
        // needs a matching removal there.
        Tray.SectionRequested += OnTraySectionRequested;
        Settings.PreferencesChanged += OnPreferencesChanged;
        // A null support contact falls back to SupportContact.None, so SupportViewModel never
        // receives null.
        Support = new SupportViewModel(service, clipboard, time, productName, support ?? SupportContact.None, Main);
        ProfileUpdate = new ProfileUpdatePrompt(Main, service, dialogs);
        // The backing field starts as null!, so this assignment is what makes CurrentPage and
        // CurrentSection valid before first use.
        CurrentPage = Home;
    }

    public string ProductName { get; }

    public MainViewModel Main { get; }

    public HomeViewModel Home { get; }

    public StatisticsViewModel Statistics { get; }

    public JournalViewModel Journal { get; }

    public SettingsViewModel Settings { get; }

    public TunnelListViewModel Tunnels { get; }

    public TrayViewModel Tray { get; }

    public SupportViewModel Support { get; }

    public ProfileUpdatePrompt ProfileUpdate { get; }

    /// <summary>The panel being shown; an editor while a tunnel is being created or edited.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSection), nameof(IsHomeShown), nameof(IsStatisticsShown), nameof(IsTunnelsShown))]
    [NotifyPropertyChangedFor(nameof(IsJournalShown), nameof(IsSettingsShown), nameof(IsSupportShown))]
    private ObservableObject _currentPage = null!;

    /// <summary>
    /// Main counts as Home. Every page not listed, including the editor, importer and install-key
    /// pages, falls through to Tunnels. For example, while a TunnelEditorViewModel is shown,
    /// IsTunnelsShown is true.
    /// </summary>
    public AppSection CurrentSection => CurrentPage switch
    {
        HomeViewModel or MainViewModel => AppSection.Home,
        StatisticsViewModel => AppSection.Statistics,
        JournalViewModel => AppSection.Journal,
        SettingsViewModel => AppSection.Settings,
        SupportViewModel => AppSection.Help,
        _ => AppSection.Tunnels,
    };

    public bool IsHomeShown => CurrentSection == AppSection.Home;

    public bool IsStatisticsShown => CurrentSection == AppSection.Statistics;

    public bool IsTunnelsShown => CurrentSection == AppSection.Tunnels;

    public bool IsJournalShown => CurrentSection == AppSection.Journal;

    public bool IsSettingsShown => CurrentSection == AppSection.Settings;

    public bool IsSupportShown => CurrentSection == AppSection.Help;

    /// <summary>
    /// This overload only initializes Main and never auto-connects.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
        => Main.InitializeAsync(cancellationToken);

    /// <summary>
    /// Starts the window; when <paramref name="connectTunnelId"/> names a configured tunnel and
    /// the service is up and idle, also connects to it.
    /// </summary>
    public async Task StartAsync(string? connectTunnelId, CancellationToken cancellationToken)
    {
        await Main.InitializeAsync(cancellationToken);

        // All four checks must pass. The name match is ordinal and case-sensitive, so "office"
        // will not connect a tunnel named "Office", and nothing happens if a connection is already
        // active.
        if (connectTunnelId is not null && Main.IsServiceAvailable && !Main.IsConnectionActive
            && Main.TunnelNames.Contains(connectTunnelId, StringComparer.Ordinal))
        {
            await Main.ConnectToAsync(connectTunnelId, cancellationToken);
        }
    }

    [RelayCommand]
    public void ShowHome() => Navigate(Home);

    [RelayCommand]
    public void ShowStatistics()
    {
        Navigate(Statistics);
        // Refresh runs on every show, even when Statistics is already the current page.
        Statistics.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    public void ShowJournal()
    {
        Navigate(Journal);
        Journal.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    public void ShowSettings()
    {
        Navigate(Settings);
        Settings.RefreshCommand.Execute(null);
    }

    /// <summary>
    /// Error actions reuse the public Show methods, so they get the same refresh as sidebar clicks.
    /// </summary>
    void IErrorActionHandler.OpenSettings() => ShowSettings();
    void IErrorActionHandler.OpenJournal() => ShowJournal();
    void IErrorActionHandler.ContactSupport() => ShowSupport();

    [RelayCommand]
    public void ShowTunnels()
    {
        Navigate(Tunnels);
        Tunnels.RefreshCommand.Execute(null);
    }

    /// <summary>Opens the create/edit editor: <c>null</c> for a new tunnel, a name to seed it from an existing one.</summary>
    public async Task OpenEditorAsync(string? tunnelName, CancellationToken cancellationToken)
    {
        // A new editor is created on each call; its Saved handler is removed in Leave when the
        // shell navigates away.
        var editor = new TunnelEditorViewModel(_service, _keys, _clipboard, _dialogs, this, _time);
        editor.Saved += OnTunnelStored;
        // Navigation happens before loading, so the editor is on screen while LoadAsync runs. With
        // a null or empty name (INavigator's "new") the editor stays empty for a new tunnel.
        Navigate(editor);

        // With a name, LoadAsync fills the already-visible editor from the stored tunnel.
        if (!string.IsNullOrEmpty(tunnelName))
        {
            await editor.LoadAsync(tunnelName, cancellationToken);
        }
    }

    /// <summary>Opens the import dialog.</summary>
    public void OpenImport()
    {
        // Each import opens a fresh view model, which Leave clears and unhooks later.
        var importer = new ImportTunnelViewModel(_service, _clipboard, _files, _keys, this, _time);
        importer.Imported += OnTunnelStored;
        Navigate(importer);
    }

    /// <summary>Opens the dialog for installing a configuration key.</summary>
    public void OpenInstallKey()
    {
        var installer = new InstallKeyViewModel(_service, _clipboard, _time, this);
        installer.Imported += OnInstallKeyImported;
        Navigate(installer);
    }

    [RelayCommand]
    public void ShowSupport() => Navigate(Support);

    public void Dispose()
    {
        // Leave runs first so an open editor is disposed and an importer or key entry is cleared
        // before the panels go.
        Leave(CurrentPage);
        Tray.SectionRequested -= OnTraySectionRequested;
        Settings.PreferencesChanged -= OnPreferencesChanged;
        ProfileUpdate.Dispose();
        Tray.Dispose();
        Tunnels.Dispose();
        Journal.Dispose();
        Statistics.Dispose();
        Home.Dispose();
        Main.Dispose();
    }

    /// <summary>
    /// Re-navigating to the page already shown skips Leave, so an open editor is not disposed by
    /// being set again; the ObservableProperty setter also raises no change for an equal value.
    /// </summary>
    private void Navigate(ObservableObject page)
    {
        if (page != CurrentPage)
        {
            Leave(CurrentPage);
        }

        CurrentPage = page;
    }

    /// <summary>
    /// Only the three transient page types need cleanup; the long-lived panels pass through
    /// untouched.
    /// </summary>
    private void Leave(ObservableObject page)
    {
        switch (page)
        {
            case TunnelEditorViewModel editor:
                editor.Saved -= OnTunnelStored;
                editor.Dispose();
                break;
            case ImportTunnelViewModel importer:
                importer.Imported -= OnTunnelStored;
                // Clearing resets the importer's input so it does not linger once the page is
                // left.
                importer.ClearCommand.Execute(null);
                break;
            case InstallKeyViewModel installer:
                installer.Imported -= OnInstallKeyImported;
                // Clearing the entry drops the typed configuration key when the page is left.
                installer.Entry.Clear();
                break;
        }
    }

    /// <summary>
    /// Only Statistics and Settings requests are acted on; any other section from the tray is
    /// ignored.
    /// </summary>
    private void OnTraySectionRequested(object? sender, AppSection section)
    {
        switch (section)
        {
            case AppSection.Statistics:
                ShowStatistics();
                break;
            case AppSection.Settings:
                ShowSettings();
                break;
        }
    }

    /// <summary>
    /// Keeps the tray in step with preferences saved from the Settings panel.
    /// </summary>
    private void OnPreferencesChanged(object? sender, UserPreferences preferences) => Tray.Preferences = preferences;

    /// <summary>
    /// An existing selection is kept; the stored tunnel is selected only when none was chosen.
    /// </summary>
    private void OnTunnelStored(object? sender, TunnelDetails details)
    {
        if (Main.SelectedTunnel is null)
        {
            Main.SelectedTunnel = details.Id;
        }
    }

    /// <summary>
    /// The new profile only matters through the refreshed tunnel list, so the result itself is not
    /// read and no cancellation is passed.
    /// </summary>
    private void OnInstallKeyImported(object? sender, ProfileResult result)
        => Main.RefreshTunnelsAsync(CancellationToken.None);
}
