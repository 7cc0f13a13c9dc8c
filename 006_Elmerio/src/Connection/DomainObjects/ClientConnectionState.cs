namespace Elmerio.Connection.DomainObjects;

/// <summary>
/// Represents the state of the client connection to the Elmerio server
/// </summary>
public enum ClientConnectionState
{
    /// <summary>
    /// Stopped is the default value, so an uninitialized state reads as Stopped.
    /// </summary>
    Stopped,
    Connected, 
    Disconnected,
    ServiceUnavailable,
    Connecting,
    Authenticating,
    ShuttingDown,
    DisconnectingWithReason,
    DisconnectedWithReason,
    ServerLostSession
}
