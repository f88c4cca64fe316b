namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>Observed security properties of an object inside the protected root.</summary>
public sealed record ProtectedEntry(
    bool IsDirectory,
    bool IsReparsePoint,
    string OwnerSid,
    bool HasExpectedAcl);
