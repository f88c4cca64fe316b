namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// What the data folder setup did.
/// </summary>
public sealed record DataFolderReport(bool Created, bool Repaired, int RemovedEntries);
