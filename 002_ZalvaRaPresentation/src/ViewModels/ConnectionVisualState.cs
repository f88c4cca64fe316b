namespace ZalvaRa.Presentation.ViewModels;

/// <summary>State of the visual connection control mechanism.</summary>
public enum ConnectionVisualState
{
    /// <summary>Disconnected from the tunnel; action available.</summary>
    Disconnected,

    /// <summary>Establishing connection; action blocked.</summary>
    Connecting,

    /// <summary>Connection established; disconnection action available.</summary>
    Connected,

    /// <summary>Disconnecting the tunnel; action blocked.</summary>
    Disconnecting,

    /// <summary>Failure in the attempt or in the connected session; retry available.</summary>
    Error,

    /// <summary>No response from the service; limited state.</summary>
    ServiceUnavailable,
}
