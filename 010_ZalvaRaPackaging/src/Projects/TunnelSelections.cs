namespace ZalvaRa.Packaging.Projects;

/// <summary>
/// The two tunnel selections a project can hold: every tunnel on the
/// estate, or each device owns its own set.
/// </summary>
public static class TunnelSelections
{
    public const string All = "all";
    public const string PerDevice = "perDevice";

    /// <summary>
    /// The only two values the project can hold.
    /// </summary>
    public static bool IsKnown(string value) => value is All or PerDevice;
}
