using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ZalvaRa.Wpf.Theming;

/// <summary>
/// Derives every two-palette token this application declares from one accent color. The derivation is
/// pure on purpose: the same color always produces the same tokens.
/// <para>
/// Text tokens are walked toward black or white until they reach <see cref="MinimumTextContrast"/>
/// against the surface they are read on, rather than using the accent directly.
/// </para>
/// </summary>
public static class FluentAccent
{
    private static readonly Color _white = Colors.White;
    private static readonly Color _black = Colors.Black;
    private static readonly Color _lightWindow = Color.FromRgb(245, 245, 245);
    private static readonly Color _darkWindow = Color.FromRgb(31, 31, 31);
    private static readonly Color _darkSurface = Color.FromRgb(41, 41, 41);
    private static readonly Color _darkHeader = Color.FromRgb(27, 39, 55);
    private static readonly Color _darkHeaderHover = Color.FromRgb(38, 54, 73);
    private static readonly Color _darkHeaderPressed = Color.FromRgb(21, 32, 45);

    /// <summary>WCAG 2.1 AA normal-text minimum.</summary>
    public const double MinimumTextContrast = 4.5;

    /// <summary>The mix ratio added per step when walking a color toward black or white.</summary>
    private const double Step = 0.05;

    /// <summary>
    /// The shipped default accent — the fallback for an absent or invalid configured accent.
    /// </summary>
    public static Color Fallback { get; } = Color.FromRgb(0x0F, 0x6C, 0xBD);

    /// <summary>
    /// Strict "#RRGGBB" parse.
    /// </summary>
    public static bool TryParse(string? text, out Color color)
    {
        color = default;
        // Exactly seven characters with a leading '#'. AllowHexSpecifier accepts no sign, prefix
        // or whitespace, so only six hex digits can pass.
        if (text is not { Length: 7 } || text[0] != '#'
            || !uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // Each shift then byte cast keeps one channel. For example, 0x0F6CBD gives R 0x0F, G 0x6C
        // and B 0xBD.
        color = Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>The configured accent, or <see cref="Fallback"/> when the configuration did not carry a
    /// valid one.</summary>
    public static Color FromConfiguration(string? configured) => TryParse(configured, out var color) ? color : Fallback;

    /// <summary>
    /// The token dictionary for one (accent, variant) pair.
    /// </summary>
    public static IReadOnlyDictionary<string, Color> Derive(Color accent, bool isDark)
    {
        // AccentBrush carries white text, so it is darkened until white reads on it.
        var accentBrush = DarkenUntil(accent, _white);
        // Keys are compared ordinally because they must match the resource keys exactly.
        var tokens = new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            ["AccentBrush"] = accentBrush,
            ["AccentTextBrush"] = _white,
        };

        if (isDark)
        {
            // On dark, hover lightens and pressed darkens. On light, both darken, with pressed
            // twice as far.
            tokens["AccentHoverBrush"] = Mix(accentBrush, _white, 0.2);
            tokens["AccentPressedBrush"] = Mix(accentBrush, _black, 0.2);

            // Subtle fills start from the dark window and take only a little of the raw accent:
            // 15% for the fill and 35% for the border.
            tokens["AccentSubtleBrush"] = Mix(_darkWindow, accent, 0.15);
            tokens["AccentSubtleBorderBrush"] = Mix(_darkWindow, accent, 0.35);
            // A start of 0.3 begins the walk at step 6, so even an accent that already clears the
            // minimum against the dark surface is lightened 30% first.
            tokens["AccentForegroundBrush"] = LightenUntil(accent, _darkSurface, start: 0.3);

            tokens["HeaderBackgroundBrush"] = _darkHeader;
            tokens["HeaderHoverBrush"] = _darkHeaderHover;
            tokens["HeaderPressedBrush"] = _darkHeaderPressed;
        }
        else
        {
            tokens["AccentHoverBrush"] = Mix(accentBrush, _black, 0.2);
            tokens["AccentPressedBrush"] = Mix(accentBrush, _black, 0.4);

            // Ratio 0.92 toward white leaves 8% of the accent. For example, channel 0 becomes
            // floor(0 + 255 * 0.92 + 0.5) = 235.
            tokens["AccentSubtleBrush"] = Mix(accent, _white, 0.92);
            tokens["AccentSubtleBorderBrush"] = Mix(accent, _white, 0.7);
            tokens["AccentForegroundBrush"] = DarkenUntil(accent, _lightWindow);

            // The light header reuses the darkened accent, so white header text gets the same
            // contrast as on AccentBrush.
            tokens["HeaderBackgroundBrush"] = accentBrush;
            tokens["HeaderHoverBrush"] = Mix(accentBrush, _black, 0.2);
            tokens["HeaderPressedBrush"] = Mix(accentBrush, _black, 0.4);
        }

        return tokens;
    }

    /// <summary>
    /// Writes every derived token into <paramref name="tokens"/> as a frozen brush, and the accent itself
    /// under <c>AccentColor</c>.
    /// </summary>
    public static void Apply(ResourceDictionary tokens, Color accent, bool isDark)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        foreach (var (key, value) in Derive(accent, isDark))
        {
            var brush = new SolidColorBrush(value);
            brush.Freeze();
            tokens[key] = brush;
        }

        // Stored as a Color, not a brush, unlike every derived token.
        tokens["AccentColor"] = accent;
    }

    /// <summary>The WCAG 2.1 contrast ratio (1:1 through 21:1) between two colors, using the standard's
    /// own relative-luminance formula.</summary>
    public static double Contrast(Color first, Color second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        return (Math.Max(a, b) + Step) / (Math.Min(a, b) + Step);
    }

    /// <summary>
    /// Straight per-channel lerp, rounded half up with <c>Math.Floor(x + 0.5)</c>.
    /// </summary>
    public static Color Mix(Color from, Color to, double ratio)
        => Color.FromRgb(Channel(from.R, to.R, ratio), Channel(from.G, to.G, ratio), Channel(from.B, to.B, ratio));

    /// <summary>
    /// Adding 0.5 before Floor rounds halves up. For example, 0 to 255 at ratio 0.2 gives 51.0 +
    /// 0.5, which floors to 51.
    /// </summary>
    private static byte Channel(byte from, byte to, double ratio)
        => (byte)Math.Floor(from + ((to - from) * ratio) + 0.5);

    /// <summary>Walks a color toward black, starting from the color itself, until it clears
    /// <see cref="MinimumTextContrast"/> against <paramref name="background"/>; black if no step does.</summary>
    private static Color DarkenUntil(Color color, Color background)
    {
        // Steps 0 through 20 cover ratios 0.0 through 1.0. Step 0 returns the color unchanged when
        // it already clears the minimum.
        for (var step = 0; step <= 20; step++)
        {
            var candidate = Mix(color, _black, step * Step);
            if (Contrast(candidate, background) >= MinimumTextContrast)
            {
                return candidate;
            }
        }
        return _black;
    }

    /// <summary>Walks a color toward white from <paramref name="start"/>, rounded onto the step grid,
    /// until it clears <see cref="MinimumTextContrast"/> against <paramref name="background"/>; white if
    /// no step does.</summary>
    private static Color LightenUntil(Color color, Color background, double start)
    {
        // Rounding start onto the 0.05 grid keeps candidates on the same ratios as DarkenUntil.
        // For example, 0.3 / 0.05 gives step 6.
        for (var step = (int)Math.Round(start / Step); step <= 20; step++)
        {
            var candidate = Mix(color, _white, step * Step);
            if (Contrast(candidate, background) >= MinimumTextContrast)
            {
                return candidate;
            }
        }
        return _white;
    }

    /// <summary>WCAG 2.1's relative luminance: linearized sRGB channels weighted by
    /// 0.2126/0.7152/0.0722.</summary>
    private static double Luminance(Color color)
        => (0.2126 * Linear(color.R)) + (0.7152 * Linear(color.G)) + (0.0722 * Linear(color.B));

    private static double Linear(byte channel)
    {
        var value = channel / 255.0;
        // The sRGB transfer curve is linear below 0.04045 and follows the 2.4 power curve above
        // it.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
