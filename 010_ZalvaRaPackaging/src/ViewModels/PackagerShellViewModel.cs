using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// The Packager's window: the session, the pages in navigation order and the one shown, the
/// search that looks the accesses up, help and settings. It follows the pages' events: a sign-in
/// or a chosen tenant opens the accesses, a record's actions open their page, and forgetting the
/// device goes back to enrolment.
/// </summary>
public sealed partial class PackagerShellViewModel : ObservableObject
{
    public PackagerShellViewModel(PackagerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        Environment = environment;
        Session = new PackagerSession(environment);
        Connection = new ConnectionViewModel(Session);
        Access = new AccessListViewModel(Session);
        Actions = new AccessActionsViewModel(Session, Access);
        NewAccess = new NewAccessViewModel(Session, Access);
        Codes = new CodesViewModel(Session);
        Profiles = new ProfilesViewModel(Session);
        TunnelName = new TunnelNameViewModel(Session);
        Settings = new SettingsViewModel(Session);
        Pages = [Connection, Access, Actions, NewAccess, Codes, Profiles, TunnelName, Settings];

        Connection.SignedIn += (_, _) => OnSignedIn();
        Access.ActionsRequested += (_, _) => Show(Actions);
        Settings.Forgotten += (_, _) =>
        {
            Connection.Start();
            Show(Connection);
        };
        Session.Tenants.Changed += (_, _) => OnTenantChanged();
        // The session may change off the UI thread, when the server ends it during a call.
        Session.Changed += (_, _) => environment.Dispatcher.Post(NavigateCommand.NotifyCanExecuteChanged);
    }

    public PackagerEnvironment Environment { get; }

    public PackagerSession Session { get; }

    public ConnectionViewModel Connection { get; }
    public AccessListViewModel Access { get; }
    public AccessActionsViewModel Actions { get; }
    public NewAccessViewModel NewAccess { get; }
    public CodesViewModel Codes { get; }
    public ProfilesViewModel Profiles { get; }
    public TunnelNameViewModel TunnelName { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>The pages in navigation order.</summary>
    public IReadOnlyList<PackagerPageViewModel> Pages { get; }

    [ObservableProperty]
    public partial PackagerPageViewModel? CurrentPage { get; private set; }

    /// <summary>What the search box holds: looked up among the accesses.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>Picks the connection's first step and shows it.</summary>
    public void Start()
    {
        Connection.Start();
        Show(Connection);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void Navigate(PackagerPageViewModel? page)
    {
        if (page is not null)
        {
            Show(page);
        }
    }

    /// <summary>A page is offered when this configuration has it and, for most, once signed in.</summary>
    private bool CanNavigate(PackagerPageViewModel? page)
        => page is not null && page.IsAvailable && (!page.RequiresSession || Session.IsSignedIn);

    /// <summary>Shows the accesses the search text finds.</summary>
    [RelayCommand]
    private void Search()
    {
        if (!CanNavigate(Access))
        {
            return;
        }

        // Set before the page is entered, so a first load already searches.
        Access.SearchText = SearchText.Trim();
        Show(Access);
        if (Access.LoadCommand.CanExecute(null))
        {
            Access.LoadCommand.Execute(null);
        }
    }

    [RelayCommand(CanExecute = nameof(HasHelp))]
    private void Help() => Environment.Dialogs.OpenHelp(Environment.HelpUrl!);

    private bool HasHelp() => Environment.HelpUrl is not null;

    [RelayCommand]
    private void OpenSettings() => Show(Settings);

    private void Show(PackagerPageViewModel page)
    {
        if (ReferenceEquals(page, CurrentPage))
        {
            return;
        }

        CurrentPage?.OnLeave();
        CurrentPage = page;
        // A session the server ended leaves the connection without a step: it picks one again.
        if (ReferenceEquals(page, Connection) && Connection.CurrentStep is null && !Session.IsSignedIn)
        {
            Connection.Start();
        }

        page.OnEnter();
    }

    private void OnSignedIn()
    {
        NavigateCommand.NotifyCanExecuteChanged();
        // Without a tenant yet, the connection page stays, where the tenant is chosen.
        if (Session.HasTenant)
        {
            Show(Access);
        }
    }

    private void OnTenantChanged()
    {
        foreach (var page in Pages)
        {
            page.OnTenantChanged();
        }

        NavigateCommand.NotifyCanExecuteChanged();
        if (!Session.HasTenant)
        {
            if (CurrentPage is { RequiresSession: true })
            {
                Show(Connection);
            }
        }
        else if (ReferenceEquals(CurrentPage, Connection))
        {
            Show(Access);
        }
        else
        {
            // The page shown loads the new tenant's records.
            CurrentPage?.OnEnter();
        }
    }
}
