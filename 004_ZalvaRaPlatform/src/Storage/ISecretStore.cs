namespace ZalvaRa.Platform.Storage;

/// <summary>
/// Stores small secrets behind the executing user's operating-system protection domain. Secrets cross the service
/// boundary only through authenticated IPC and must never be encoded or logged by callers.
/// </summary>
public interface ISecretStore
{
    Task StoreAsync(string name, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken);

    /// <summary>
    /// Null means no secret is stored under this name.
    /// </summary>
    Task<byte[]?> TryReadAsync(string name, CancellationToken cancellationToken);

    /// <summary>
    /// False means nothing was stored under this name.
    /// </summary>
    Task<bool> DeleteAsync(string name, CancellationToken cancellationToken);
}
