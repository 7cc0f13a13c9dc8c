namespace Elmerio.Connection.DomainObjects;

/// <summary>
/// A connection state change, with the state that was left.
/// </summary>
public class ConnectionStateChangedArgs : EventArgs
{
    public ConnectionStateChangedArgs(ClientConnectionState previousState, ClientConnectionState currentState)
    {
        PreviousState = previousState;
        CurrentState = currentState;
    }

    public ClientConnectionState PreviousState { get; }

    public ClientConnectionState CurrentState { get; }
}
