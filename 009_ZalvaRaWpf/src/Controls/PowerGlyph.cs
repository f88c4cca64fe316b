using System.Windows.Media;

namespace ZalvaRa.Wpf.Controls;

/// <summary>
/// The power glyph on a 24-unit grid, shared by the tray icon and the power button: an open ring
/// and the stem through its gap.
/// </summary>
public static class PowerGlyph
{
    /// <summary>The ring, open at the top, around a centre at (12, 12) with radius 8.</summary>
    public static Geometry Arc { get; } = Frozen("M 6.34,6.34 A 8,8 0 1 0 17.66,6.34");

    /// <summary>The stem, from the top of the grid into the ring.</summary>
    public static Geometry Stem { get; } = Frozen("M 12,2 L 12,11");

    /// <summary>
    /// The resource key of the brush for a status token (see the presentation's TokenOf); an
    /// unknown token is drawn as disconnected.
    /// </summary>
    public static string BrushKeyOf(string? token) => token switch
    {
        "Connected" => "PowerConnectedBrush",
        "Connecting" => "PowerConnectingBrush",
        "Error" => "PowerErrorBrush",
        _ => "PowerDisconnectedBrush",
    };

    private static Geometry Frozen(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }
}
