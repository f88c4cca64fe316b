namespace ZalvaRa.Ipc;

/// <summary>
/// A frame broke the limits of IpcProtocol: too large, cut short, late or not a message. Code is
/// IpcErrorCodes.FrameTooLarge or IpcErrorCodes.InvalidFrame; after a read fails the stream is out
/// of step and must be closed.
/// </summary>
public sealed class IpcFrameException : Exception
{
    public IpcFrameException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
