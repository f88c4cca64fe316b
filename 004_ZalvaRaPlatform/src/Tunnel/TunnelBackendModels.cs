/*
 * Carries tunnel data between the backend and its callers: an exception for backend failures that
 * may carry a native error code, a validated definition pairing a name with configuration bytes,
 * and a status record of state, last handshake and byte counters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaRa.Platform.Tunnel;

public sealed class TunnelBackendException : Exception
{
    public TunnelBackendException() { }
    public TunnelBackendException(string message) : base(message) { }
    public TunnelBackendException(string message, Exception innerException) : base(message, innerException) { }
    public TunnelBackendException(string message, int nativeErrorCode) : base(message)
        => NativeErrorCode = nativeErrorCode;

    /// <summary>
    /// Null unless the message-and-code constructor was used, so a missing code stays distinct from
    /// a code of zero.
    /// </summary>
    public int? NativeErrorCode { get; }
}

/// <summary>
/// Tunnel creation input — keeps the raw configuration as UTF-8 bytes.
/// </summary>
public sealed class TunnelDefinition
{
    public TunnelDefinition(string name, ReadOnlyMemory<byte> configurationUtf8)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Only a zero-length buffer is rejected; the bytes are not checked as UTF-8 here.
        if (configurationUtf8.IsEmpty)
        {
            throw new ArgumentException("The tunnel configuration must not be empty.", nameof(configurationUtf8));
        }

        Name = name;
        ConfigurationUtf8 = configurationUtf8;
    }

    public string Name { get; }

    public ReadOnlyMemory<byte> ConfigurationUtf8 { get; }

    /// <summary>
    /// The configuration is printed as asterisks, so logging a definition does not write out its
    /// bytes.
    /// </summary>
    public override string ToString()
        => $"TunnelDefinition {{ Name = {Name}, Configuration = **** }}";
}

public sealed record TunnelStatus(
    TunnelState State,
    DateTimeOffset? LatestHandshake,
    long ReceivedBytes,
    long SentBytes);
