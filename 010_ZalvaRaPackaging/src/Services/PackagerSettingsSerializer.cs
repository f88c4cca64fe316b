/*
 * Converts PackagerSettings to and from UTF-8 JSON using a source-generated serializer context.
 * Deserialize returns fresh default settings for empty or oversized input, a null result, or any
 * of the caught exception types. Otherwise it cleans CardViews, removing blank or overlong entries
 * and ordinal duplicates and keeping at most 16.
 */
using System;
using System.Linq;
using System.Text.Json;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packaging.Services;

public static class PackagerSettingsSerializer
{
    /// <summary>
    /// A payload of 65,537 bytes exceeds this limit, so Deserialize returns defaults without
    /// parsing it.
    /// </summary>
    public const int MaxBytes = 65_536;

    public static byte[] Serialize(PackagerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return JsonSerializer.SerializeToUtf8Bytes(settings, SettingsJsonContext.Default.PackagerSettings);
    }

    public static PackagerSettings Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // Both checks run before any parsing, so oversized input is never handed to the
        // serializer.
        if (utf8Json.IsEmpty || utf8Json.Length > MaxBytes)
        {
            return new PackagerSettings();
        }

        try
        {
            var parsed = JsonSerializer.Deserialize(utf8Json, SettingsJsonContext.Default.PackagerSettings)
                         ?? new PackagerSettings();

            // Keep only non-blank view ids of at most 64 characters, dedupe, cap.
            parsed.CardViews = parsed.CardViews
                .Where(list => !string.IsNullOrWhiteSpace(list) && list.Length <= ListViewKeys.MaxLength)
                .Distinct(StringComparer.Ordinal)
                .Take(16)
                .ToList();
            return parsed;
        }
        // Malformed JSON falls back to defaults.
        catch (Exception ex) when (ex is JsonException or NotSupportedException
                                       or InvalidOperationException or ArgumentException)
        {
            return new PackagerSettings();
        }
    }
}
