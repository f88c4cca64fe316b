using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>One closed session's traffic-journal entry, formatted for the grid.</summary>
public sealed class SessionItemViewModel
{
    /// <summary>Formats a record for display.</summary>
    public SessionItemViewModel(SessionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        TunnelName = record.TunnelName;
        StartedAt = record.StartedAt;
        StartedText = DisplayFormatter.FormatTimestamp(record.StartedAt);
        // A record with no end time shows a zero duration rather than failing; a 09:00 to 10:30
        // session gives 1h30m.
        DurationText = DisplayFormatter.FormatDuration((record.EndedAt ?? record.StartedAt) - record.StartedAt);
        // Received and sent are formatted independently, so either can be zero without affecting
        // the other.
        ReceivedText = DisplayFormatter.FormatBytes(record.ReceivedBytes);
        SentText = DisplayFormatter.FormatBytes(record.SentBytes);
        // The end cause is turned into display text here, so the grid never shows the raw journal
        // value.
        EndCauseText = JournalText.CauseOf(record.EndCause);
    }

    /// <summary>The tunnel's display name.</summary>
    public string TunnelName { get; }

    /// <summary>The raw start time, kept apart from the formatted text so it never has to be
    /// parsed back from a localized string.</summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>When the session opened.</summary>
    public string StartedText { get; }

    /// <summary>How long the session lasted.</summary>
    public string DurationText { get; }

    /// <summary>Bytes received.</summary>
    public string ReceivedText { get; }

    /// <summary>Bytes sent.</summary>
    public string SentText { get; }

    /// <summary>How the session ended.</summary>
    public string EndCauseText { get; }
}
