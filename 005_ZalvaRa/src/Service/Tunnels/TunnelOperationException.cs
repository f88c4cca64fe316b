namespace ZalvaRa.Service.Tunnels;

// A failure to connect or disconnect, carrying the stable code the client sees.
public sealed class TunnelOperationException : Exception
{
    /// <summary>
    /// With no code given, the client sees "internal_error".
    /// </summary>
    public TunnelOperationException()
        : this("internal_error")
    {
    }

    /// <summary>
    /// ErrorCode is the stable value handed to the client. The message only repeats it, so no
    /// backend detail leaks through it.
    /// </summary>
    public TunnelOperationException(string errorCode)
        : base($"Tunnel operation failed: {errorCode}.")
    {
        ErrorCode = errorCode;
    }

    public TunnelOperationException(string errorCode, Exception innerException)
        : base($"Tunnel operation failed: {errorCode}.", innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
