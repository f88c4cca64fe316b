/*
 * Supplies a connected stream, which IpcClient then owns and disposes.
 */
namespace ZalvaRa.Ipc.Client;

public interface IIpcStreamFactory
{
    Task<Stream> ConnectAsync(CancellationToken cancellationToken);
}
