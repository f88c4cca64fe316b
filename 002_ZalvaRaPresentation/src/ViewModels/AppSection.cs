namespace ZalvaRa.Presentation.ViewModels;

/// <summary>Sections of the settings surface in canonical order.</summary>
public enum AppSection
{
    /// <summary>Main surface with the current tunnel status.</summary>
    Home,

    /// <summary>Information about the current and recent connections.</summary>
    Statistics,

    /// <summary>List of tunnels available for connection.</summary>
    Tunnels,

    /// <summary>Events and recent sessions.</summary>
    Journal,

    /// <summary>User preferences and machine settings.</summary>
    Settings,

    /// <summary>Help, contact and diagnostic sending.</summary>
    Help,
}
