namespace ZalvaRa.Presentation.Services;

/// <summary>Navigation into sections and editors of the settings surface.</summary>
public interface INavigator
{
    /// <summary>Opens or brings the main window to the Home section.</summary>
    void ShowHome();

    /// <summary>Brings the main window to the tunnel list.</summary>
    void ShowTunnels();

    /// <summary>Opens the editor for a tunnel; empty name opens a new one.</summary>
    Task OpenEditorAsync(string tunnelName, CancellationToken cancellationToken);

    /// <summary>Opens the import surface.</summary>
    void OpenImport();

    /// <summary>Opens the install key form.</summary>
    void OpenInstallKey();

    /// <summary>Brings the main window to the Help section with diagnostics.</summary>
    void ShowSupport();
}
