using Elmerio.Api;
using Elmerio.Api.Login.Credentials;
using Elmerio.Connection.DomainObjects;

namespace Elmerio.Connection;

/// <summary>
/// Implements IDisposable, so callers should Stop before disposing to send the logout packet first.
/// </summary>
public interface IClientConnectionHandler : IDisposable
{
    /// <summary>
    /// Starts the client connection 
    /// </summary>
    /// <returns></returns>
    public Task<ElmerioConnectionResultType> Start(string connectionString, IElmerioCredential credential, bool retryOnFailure = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the client connection, sends the logout packet, then shuts down the session.
    /// </summary>
    /// <returns></returns>
    public Task Stop();

    /// <summary>
    /// Reports the same states as ClientConnectionState.
    /// </summary>
    ClientConnectionState State { get; }
    
    /// <summary>
    /// Sends a Elmerio packet over the active connection. The task result will contain true if it sends, false if it failed to send
    /// </summary>
    /// <param name="packet"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    Task<bool> SendPacketAsync(IPacket packet, CancellationToken token = default);

    /// <summary>
    /// Event is raised whenever a packet is parsed and handled successfully and passed on to the getting on
    /// </summary>
    event EventHandler<IPacket>? OnIncomingPacket;
    
    /// <summary>
    /// Event is raised whenever a packet is about to be sent out. This is called before it is sent.
    /// </summary>
    event EventHandler<IPacket>? OnPacketSending;
    
    /// <summary>
    /// Emitted whenever the state of the connection handler changes
    /// </summary>
    event EventHandler<ConnectionStateChangedArgs>? StateChanged;
}
