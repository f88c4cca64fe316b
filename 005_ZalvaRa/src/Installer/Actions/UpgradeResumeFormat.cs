/*
 * Defines the text layout of a resume marker and checks values read back from it. SessionEntry
 * writes each session as "id:hash", and ParseSessions reads a list of such entries back, keeping
 * only well-formed ones. IsTunnelId and TunnelOfService validate tunnel ids, and IsFresh compares
 * a UTC tick count against MaxAge. The class holds no state beyond the two shared regexes, which
 * time out after one second.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalvaRa.Installer.Actions;

/// <summary>One source of truth for the durable resume marker (v1.7.3 session resume).</summary>
public static class UpgradeResumeFormat
{
    public const string SubKey = "Resume";
    public const string TunnelValue = "TunnelId";
    public const string SessionsValue = "Sessions";
    public const string TimeValue = "Time";

    /// <summary>How long a resume marker survives; older markers are not considered fresh.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

    public static string SessionEntry(int sessionId, string userHash)
        => sessionId.ToString(CultureInfo.InvariantCulture) + ":" + userHash;

    public static IList<KeyValuePair<int, string>> ParseSessions(IEnumerable<string?> entries)
    {
        var parsed = new List<KeyValuePair<int, string>>();
        // A null sequence yields an empty list.
        foreach (var entry in entries is null ? Array.Empty<string?>() : entries.ToArray())
        {
            // A null entry becomes the empty string, which fails the pattern and is skipped.
            var m = _session.Match(entry ?? string.Empty);
            // NumberStyles.None rejects signs and spaces, and id 0 is dropped. For a duplicate id
            // the first entry wins, so "5:<hashA>" followed by "5:<hashB>" keeps hashA.
            if (m.Success
                && int.TryParse(m.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && id > 0
                && !parsed.Exists(existing => existing.Key == id))
            {
                parsed.Add(new KeyValuePair<int, string>(id, m.Groups["hash"].Value));
            }
        }

        return parsed;
    }

    public static bool IsTunnelId(string? value)
        => value is not null && _tunnelId.IsMatch(value);

    public static bool IsFresh(string? ticks, DateTime now)
    {
        // The range check runs before the DateTime is built, so out-of-range ticks return false
        // instead of throwing.
        if (!long.TryParse(ticks, NumberStyles.None, CultureInfo.InvariantCulture, out var raw)
            || raw < DateTime.MinValue.Ticks || raw > DateTime.MaxValue.Ticks)
        {
            return false;
        }

        // Subtraction ignores DateTimeKind, so now must be UTC for the age to be right.
        var age = now - new DateTime(raw, DateTimeKind.Utc);
        // Up to five minutes of future skew is accepted. A 30-minute-old marker is fresh, and a
        // 61-minute-old one is not.
        return age <= MaxAge && age >= TimeSpan.FromMinutes(-5);
    }

    /// <summary>Extracts the recorder-valid tunnel id (<c>^[A-Za-z0-9_=+.-]{1,32}$</c>) from a parked-instance
    /// service name <c>&lt;prefix&gt;&lt;id&gt;</c>, or null when absent/invalid.</summary>
    public static string? TunnelOfService(string? serviceName, string? prefix)
    {
        // The length test guarantees a non-empty id remains. The prefix match ignores case, so
        // prefix "Svc_" with "svc_abc" yields "abc".
        if (serviceName is null || string.IsNullOrEmpty(prefix) || serviceName.Length <= prefix.Length
            || !serviceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var id = serviceName[prefix.Length..];
        return IsTunnelId(id) ? id : null;
    }

    /// <summary><c>&lt;sessionId&gt;:&lt;32 lowercase hex&gt;</c>.</summary>
    private static readonly Regex _session = new("^(?<id>[0-9]{1,5}):(?<hash>[0-9a-f]{32})$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Exactly the recorder's tunnel-id grammar.</summary>
    private static readonly Regex _tunnelId = new(@"^[A-Za-z0-9_=+.-]{1,32}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
}
