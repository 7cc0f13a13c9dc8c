using Elmerio.Connection.DomainObjects;

namespace Elmerio.Connection;

/// <summary>
/// Subscribers get the new state as the event argument, so they need not read State again.
/// </summary>
public interface IClientConnection
{
    /// <summary>
    /// The current connection state
    /// </summary>
    ClientConnectionState State { get; }
    /// <summary>
    /// Event raised whenever the connection state changes
    /// </summary>
    event EventHandler<ClientConnectionState>? StateChanged;
}
