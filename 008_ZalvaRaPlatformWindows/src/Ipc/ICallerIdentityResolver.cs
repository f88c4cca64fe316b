using System.IO.Pipes;
using ZalvaRa.Platform.Ipc;
namespace ZalvaRa.Platform.Windows.Ipc;
/// <summary>Establishes who is on the client end of a connected control pipe.</summary>
public interface ICallerIdentityResolver
{
    /// <summary>
    /// Returns the caller of the pipe, or <see langword="null"/> when its identity cannot be established.
    /// </summary>
    IpcPeer? Resolve(NamedPipeServerStream pipe);
}
