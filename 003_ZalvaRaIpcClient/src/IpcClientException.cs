/*
 * Exception for failed IPC calls. It separates client-side failures, made by FromClientCode or the
 * message constructors and flagged IsClientSide, from service refusals built from an IpcError,
 * which keep that error in Error.
 */
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Ipc.Client;

public sealed class IpcClientException : Exception
{
    private IpcClientException(string code, Exception? innerException, bool isClientSide)
        : base($"IPC request failed: {code}.", innerException)
    {
        Code = code;
        IsClientSide = isClientSide;
    }

    public IpcClientException()
        : this(IpcClientErrorCodes.ConnectionLost, null, isClientSide: true)
    {
    }

    /// <summary>
    /// Message-only constructors report ConnectionLost as their code.
    /// </summary>
    public IpcClientException(string message)
        : base(message)
    {
        Code = IpcClientErrorCodes.ConnectionLost;
        IsClientSide = true;
    }

    public IpcClientException(string message, Exception innerException)
        : base(message, innerException)
    {
        Code = IpcClientErrorCodes.ConnectionLost;
        IsClientSide = true;
    }

    /// <summary>
    /// The base message reads error?.Code so it can be built before the null check below throws
    /// ArgumentNullException.
    /// </summary>
    public IpcClientException(IpcError error)
        : base($"The service refused the request: {error?.Code}.")
    {
        ArgumentNullException.ThrowIfNull(error);
        Code = error.Code;
        Error = error;
    }

    public bool IsClientSide { get; }

    public string Code { get; }

    public IpcError? Error { get; }

    /// <summary>
    /// The match is by string, so a service IpcError using one of these codes counts too;
    /// InvalidResponse does not.
    /// </summary>
    public bool IsServiceUnreachable => Code is
        IpcClientErrorCodes.ServiceUnavailable
        or IpcClientErrorCodes.AccessDenied
        or IpcClientErrorCodes.ConnectionLost
        or IpcClientErrorCodes.ServerUntrusted;

    public static IpcClientException FromClientCode(string code, Exception? innerException = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return new IpcClientException(code, innerException, isClientSide: true);
    }
}
