using ZalvaRa.Core.Diagnostics;

namespace ZalvaRa.Service.Diagnostics;

/// <summary>
/// Posts one diagnostics archive with its metadata to a destination.
/// </summary>
public interface IDiagnosticsSender
{
    Task<DiagnosticUploadResult> SendAsync(
        DiagnosticDestination destination,
        string metadataJson,
        byte[] archive,
        CancellationToken cancellationToken);
}
