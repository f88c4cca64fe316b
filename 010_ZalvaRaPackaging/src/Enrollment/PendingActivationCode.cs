/*
 * Writes a pending activation code and its expiry as a three-line ASCII record and reads it back.
 * TryDecode rejects anything malformed or out of time. Encode stamps now plus Lifetime in Unix
 * seconds. TryDecode requires the header, a 25-character code and an expiry after now but no more
 * than one Lifetime ahead.
 */
using System.Globalization;
using System.Text;

namespace ZalvaRa.Packaging.Enrollment;

public static class PendingActivationCode
{
    public static TimeSpan Lifetime { get; } = TimeSpan.FromHours(24);
    public const string FileName = "pending-activation.dpapi";
    public const string Purpose = "zalvara/configurator-pending-activation/v1";
    private const string Header = "zalvara-pending-activation/1";
    private const int CodeLength = 25;

    public static byte[] Encode(string normalizedCode, DateTimeOffset now)
    {
        if (!IsCode(normalizedCode))
        {
            throw new ArgumentException("The code must be 25 upper-case letters or digits.", nameof(normalizedCode));
        }

        // Example: with now at Unix 1000, the saved expiry is 87400, since Lifetime is 86400
        // seconds.
        long save = now.Add(Lifetime).ToUnixTimeSeconds();
        return Encoding.ASCII.GetBytes($"{Header}\n{normalizedCode}\n{save.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <summary>Defectuoso, vencido o de forma inesperada: null.</summary>
    public static string TryDecode(byte[] content, DateTimeOffset now)
    {
        if (content == null || content.Length > 256)
        {
            return null;
        }

        string[] lines = Encoding.ASCII.GetString(content).Split('\n');
        if (lines.Length != 3
            || !string.Equals(lines[0], Header, StringComparison.Ordinal)
            || !IsCode(lines[1])
            || !long.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out long save))
        {
            return null;
        }

        long time = now.ToUnixTimeSeconds();
        // Rejects an expired record, and one whose expiry lies further ahead than Encode would
        // write for the current clock. With now at 1000, only expiries from 1001 to 87400 pass.
        if (save <= time || save > now.Add(Lifetime).ToUnixTimeSeconds())
        {
            return null;
        }

        return lines[1];
    }

    private static bool IsCode(string value)
    {
        if (value == null || value.Length != CodeLength)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (character is not (>= 'A' and <= 'Z' or >= '0' and <= '9'))
            {
                return false;
            }
        }

        return true;
    }
}
