/*
 * Grades a connection by how long ago its last handshake was: under three minutes is Good, under
 * five is Medium, otherwise Poor, and no handshake at all is Unknown.
 */
namespace ZalvaRa.Presentation.Statistics;

public static class ConnectionQualityEvaluator
{
    public static readonly TimeSpan GoodLimit = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan MediumLimit = TimeSpan.FromMinutes(5);

    public static ConnectionQuality Evaluate(DateTimeOffset? lastHandshake, DateTimeOffset now)
    {
        if (lastHandshake is not { } handshake)
        {
            return ConnectionQuality.Unknown;
        }
        // A handshake later than now gives a negative age, which falls under GoodLimit and counts
        // as Good.
        var age = now - handshake;
        if (age < GoodLimit)
        {
            return ConnectionQuality.Good;
        }
        return age < MediumLimit ? ConnectionQuality.Medium : ConnectionQuality.Poor;
    }
}
