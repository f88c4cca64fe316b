using ZalvaRa.Platform.Windows.Storage;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// The file-level seams the import asks of the disk: read the source capped and identity-checked,
/// ask whether it sits on the network, and check how the source is protected.
/// </summary>
/// <param name="Read">Reads a file capped and identity-checked.</param>
/// <param name="IsNetworkPath">True when the path is a UNC server or a mapped network drive.</param>
/// <param name="CheckProtection">Checks the protection of a source that was read.</param>
public sealed record ConfigImportFiles(
    Func<string, int, SourceFileReadResult> Read,
    Func<string, bool> IsNetworkPath,
    Func<string, SourceFileReadResult, string> CheckProtection);
