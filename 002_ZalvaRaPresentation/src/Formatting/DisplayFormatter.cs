/*
 * Turns raw durations, byte counts, transfer rates and timestamps into display strings. Localized
 * wording comes from resource templates filled through LocalizedFormat. Negative inputs are
 * clamped to zero before formatting. Numbers follow the current culture, except the duration
 * clock, which uses invariant digits. No state is kept, so the methods can be called in any order.
 */
using ZalvaRa.Presentation.Resources;
using Strings = ZalvaRa.Presentation.Resources.Strings;

namespace ZalvaRa.Presentation.Formatting;

/// <summary>Pure formatting of durations, byte counts and timestamps for the view.</summary>
public static class DisplayFormatter
{
    /// <summary>
    /// Binary step between units, so 1024 bytes become 1.0 of the next unit.
    /// </summary>
    private const double Kilo = 1024d;

    /// <summary>Fixed-width "HH:MM:SS" clock; days are appended only once they exist.</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        // Negative spans are shown as 00:00:00 rather than as a clock with minus signs.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        // Hours, Minutes and Seconds are the parts left after whole days, so hours stay within
        // 0–23; 1 day 2 h 3 min 4 s gives "02:03:04" here and the day count goes to the template.
        string clock = string.Format(
            System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}",
            duration.Hours, duration.Minutes, duration.Seconds);

        return duration.Days > 0
            ? LocalizedFormat.Format(Strings.Format_DurationWithDays, duration.Days, clock)
            : clock;
    }

    /// <summary>Binary units ("1,5 MB").</summary>
    public static string FormatBytes(long bytes)
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        string[] templates =
        [
            Strings.Unit_Bytes, Strings.Unit_Kilobytes, Strings.Unit_Megabytes,
            Strings.Unit_Gigabytes, Strings.Unit_Terabytes,
        ];

        double value = Math.Max(0, bytes);
        int unit = 0;
        // Divides until the value is below 1024 or the last template is reached; 1536 gives 1.5 in
        // the kilobyte slot, while very large values stay in terabytes with a number above 1023.
        while (value >= Kilo && unit < templates.Length - 1)
        {
            value /= Kilo;
            unit++;
        }

        // Bytes are whole counts; larger units keep one decimal.
        string number = unit == 0 ? value.ToString("0", culture) : value.ToString("0.0", culture);
        return LocalizedFormat.Format(templates[unit], number);
    }

    public static string FormatRate(double bytesPerSecond)
        => LocalizedFormat.Format(Strings.Format_PerSecond, FormatBytes((long)Math.Round(Math.Max(0, bytesPerSecond))));

    /// <summary>Relative age of <paramref name="lastHandshake"/>.</summary>
    public static string FormatHandshake(DateTimeOffset? lastHandshake, DateTimeOffset now)
    {
        if (lastHandshake is null)
        {
            return Strings.Handshake_Never;
        }

        TimeSpan age = now - lastHandshake.Value;
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // Values are truncated, not rounded: 59.9 s reads as 59 seconds, and 90 minutes falls
        // through to the hours case as 1.
        if (age < TimeSpan.FromMinutes(1))
        {
            return LocalizedFormat.Format(Strings.Handshake_SecondsAgo, (int)age.TotalSeconds);
        }

        if (age < TimeSpan.FromHours(1))
        {
            return LocalizedFormat.Format(Strings.Handshake_MinutesAgo, (int)age.TotalMinutes);
        }

        return LocalizedFormat.Format(Strings.Handshake_HoursAgo, (int)age.TotalHours);
    }

    /// <summary>Local date plus time; <see cref="Strings.Policy_Never"/> for null.</summary>
    public static string FormatTimestamp(DateTimeOffset? instant)
        => instant is { } value
            ? value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
            : Strings.Policy_Never;

    /// <summary>Full local date and time, with seconds.</summary>
    public static string FormatTimestampWithSeconds(DateTimeOffset instant)
        => instant.ToLocalTime().ToString("G", System.Globalization.CultureInfo.CurrentCulture);
}
