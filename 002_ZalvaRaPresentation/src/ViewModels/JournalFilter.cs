namespace ZalvaRa.Presentation.ViewModels;

/// <summary>Event subsets displayed in the journal.</summary>
public enum JournalFilter
{
    /// <summary>All available events.</summary>
    All,

    /// <summary>Data transfer start and end events.</summary>
    Connections,

    /// <summary>Failure events.</summary>
    Errors,
}
