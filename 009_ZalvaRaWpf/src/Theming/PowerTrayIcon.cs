/*
 * Produces the tray power icon at the pixel size that suits the taskbar's monitor. TrayIconMetrics
 * reads that monitor's DPI and asks the system for the small-icon width, falling back to a
 * 16-pixels-at-96-DPI formula, with both paths clamped to PowerTrayIcon's 16–64 range. LayoutOf
 * turns a size into border, scale, offsets and stroke widths. Render draws the disc and glyph with
 * brushes looked up in a resource dictionary, falling back to system brushes. CreateIcon packs
 * that bitmap into a single-image 32-bit ICO stream and loads it as a System.Drawing.Icon.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvaRa.Wpf.Controls;

namespace ZalvaRa.Wpf.Theming;

/// <summary>
/// Measures the tray icon size for the taskbar's monitor.
/// </summary>
public static partial class TrayIconMetrics
{
    private const int SmallIconWidth = 49;
    private const uint DefaultToPrimary = 1;
    private const int EffectiveDpi = 0;
    private const uint DefaultDpi = 96;

    /// <summary>The small-icon size for the taskbar monitor's DPI, falling back to
    /// <see cref="SizeFor"/> when the system metric is unavailable.</summary>
    public static int CurrentSize()
    {
        var dpi = TaskbarDpi();
        var scaled = GetSystemMetricsForDpi(SmallIconWidth, dpi);
        // A zero metric is treated as unavailable. Either result is clamped, so the size always
        // suits LayoutOf.
        return scaled > 0 ? Math.Clamp(scaled, PowerTrayIcon.MinimumSize, PowerTrayIcon.MaximumSize) : SizeFor(dpi);
    }

    /// <summary>The platform formula, rounded once.</summary>
    public static int SizeFor(uint dpi)
        => Math.Clamp((int)Math.Round(16d * (dpi == 0 ? DefaultDpi : dpi) / DefaultDpi), PowerTrayIcon.MinimumSize, PowerTrayIcon.MaximumSize);

    private static uint TaskbarDpi()
    {
        // If the taskbar window is not found, DefaultToPrimary makes MonitorFromWindow return the
        // primary monitor instead of none.
        var monitor = MonitorFromWindow(FindWindowW("Shell_TrayWnd", null), DefaultToPrimary);
        // A missing monitor, a failing HRESULT or a zero horizontal DPI all fall back to 96. The
        // vertical DPI is ignored.
        return monitor != 0 && GetDpiForMonitor(monitor, EffectiveDpi, out var x, out _) >= 0 && x > 0 ? x : DefaultDpi;
    }

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint FindWindowW(string className, string? windowName);

    [LibraryImport("user32.dll")]
    private static partial nint MonitorFromWindow(nint window, uint flags);

    [LibraryImport("shcore.dll")]
    private static partial int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetricsForDpi(int index, uint dpi);
}

/// <summary>One icon size's pixel geometry, from 16 through 64 pixels.</summary>
public sealed record PowerTrayIconLayout(int Size, double Border, double Scale, double OffsetX,
    double OffsetY, double StemThickness, double ArcThickness)
{
    /// <summary>The glyph's center column, in physical pixels.</summary>
    public int StemColumn => Size / 2;

    /// <summary>The pixel row seven glyph units below the glyph's top.</summary>
    public int StemRow => (int)Math.Floor(OffsetY + (7 * Scale));

    /// <summary>The row two pixels inside the disc's bottom border.</summary>
    public int DiscRow => (int)(Size - Border - 2);
}

/// <summary>
/// Renders the tray power icon: a power glyph inside a round disc.
/// </summary>
public static class PowerTrayIcon
{
    public const int MinimumSize = 16;
    public const int MaximumSize = 64;
    private const double GlyphShare = 0.875;

    /// <summary>
    /// Example for size 24: border = Math.Round(1.5) = 2 (banker's rounding), glyph = 21, scale =
    /// 0.875, stem = max(2, round(2.1)) = 2, offset = 0, arc ≈ 1.83, and both offsets are 1.5.
    /// </summary>
    public static PowerTrayIconLayout LayoutOf(int size)
    {
        var clamped = Math.Clamp(size, MinimumSize, MaximumSize);
        var border = Math.Max(1, Math.Round(clamped / 16d));
        var glyph = clamped * GlyphShare;
        var scale = glyph / 24d;
        var stem = Math.Max(2, Math.Round(2.4 * scale));
        // An odd stem width is shifted half a pixel so its edges fall on pixel boundaries instead
        // of splitting pixels.
        var offset = stem % 2 == 1 ? 0.5 : 0d;
        // Keeps the arc at 2.2/2.4 of the stem's thickness.
        var arc = stem * 2.2 / 2.4;
        return new(clamped, border, scale, ((clamped - glyph) / 2) + offset,
            (clamped - glyph) / 2, stem, arc);
    }

    /// <summary>The glyph in the token's foreground on the disc; the disc border uses the foreground
    /// too, except on a dark taskbar.</summary>
    public static BitmapSource Render(ResourceDictionary resources, string token, bool darkTaskbar, int size)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var layout = LayoutOf(size);
        var foreground = BrushOf(resources, PowerGlyph.BrushKeyOf(token), SystemColors.ControlTextBrush);
        var disc = BrushOf(resources, "PowerDiscBrush", SystemColors.WindowBrush);
        var border = darkTaskbar ? BrushOf(resources, "PowerDiscBorderBrush", SystemColors.ControlDarkBrush) : foreground;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The radius is inset by half the border because the stroke is centered on the
            // outline, which keeps its outer edge inside the bitmap.
            var radius = (layout.Size - layout.Border) / 2;
            context.DrawEllipse(disc, new Pen(border, layout.Border),
                new Point(layout.Size / 2d, layout.Size / 2d), radius, radius);
            context.PushTransform(new TranslateTransform(layout.OffsetX, layout.OffsetY));
            // The scale is pushed last, so it applies to the 24-unit glyph geometry before the
            // translation places it.
            context.PushTransform(new ScaleTransform(layout.Scale, layout.Scale));
            // Pen widths are divided by the scale because the scale transform also widens the pen.
            // The strokes then come out at the layout's pixel thickness.
            context.DrawGeometry(null, RoundPen(foreground, layout.ArcThickness / layout.Scale), PowerGlyph.Arc);
            context.DrawGeometry(null, RoundPen(foreground, layout.StemThickness / layout.Scale), PowerGlyph.Stem);
            context.Pop();
            context.Pop();
        }
        // At 96 DPI one device-independent unit is one bitmap pixel, so the layout's pixel
        // geometry maps directly.
        var bitmap = new RenderTargetBitmap(layout.Size, layout.Size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>One-image 32-bit ICO built from the rendered bitmap.</summary>
    public static System.Drawing.Icon CreateIcon(ResourceDictionary resources, string token, bool darkTaskbar, int size)
    {
        var bitmap = Render(resources, token, darkTaskbar, size);
        using var stream = new MemoryStream(IcoOf(bitmap), writable: false);
        return new(stream, bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>
    /// The output is a 6-byte header, one 16-byte directory entry (so the image starts at offset
    /// 22), a 40-byte bitmap header, bottom-up BGRA rows and a 1-bit mask. For a 16-pixel icon:
    /// 1024 pixel bytes, mask rows of 4 bytes, image size 1128.
    /// </summary>
    private static byte[] IcoOf(BitmapSource bitmap)
    {
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var row = width * 4;
        var pixels = new byte[row * height];
        new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, row, 0);
        // One mask bit per pixel, with each row padded to a whole 32-bit word.
        var mask = (width + 31) / 32 * 4;
        var dib = 40 + pixels.Length + (mask * height);
        using var output = new MemoryStream(22 + dib);
        using (var writer = new BinaryWriter(output)) {
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)1);
            // In the directory entry a byte value of 0 stands for 256.
            writer.Write((byte)(width >= 256 ? 0 : width));
            writer.Write((byte)(height >= 256 ? 0 : height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(dib);
            writer.Write(22);
            writer.Write(40);
            writer.Write(width);
            // The height is doubled because an ICO bitmap header covers both the color rows and
            // the mask rows.
            writer.Write(height * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0);
            writer.Write(pixels.Length + (mask * height));
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            // The rows are written last to first because the bitmap is stored bottom-up.
            for (var y = height - 1; y >= 0; y--) {
                writer.Write(pixels, y * row, row);
            }
            // An all-zero mask leaves transparency entirely to the alpha channel.
            writer.Write(new byte[mask * height]);
        }
        return output.ToArray();
    }

    private static Pen RoundPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A missing key or a non-brush value yields the fallback.
    /// </summary>
    private static Brush BrushOf(ResourceDictionary resources, string key, Brush fallback)
        => resources[key] as Brush ?? fallback;
}
