namespace Elmerio.Connection.DomainObjects;

/// <summary>
/// Success is the default value, so an unset result reads as a successful connection; callers
/// should assign it explicitly.
/// </summary>
public enum ElmerioConnectionResultType
{
    /// <summary>
    /// The connection was successful and the client/device is now logged in. 
    /// </summary>
    Success,
    
    /// <summary>
    /// The connection was rejected because the credentials were invalid
    /// </summary>
    InvalidCredentials,
    
    /// <summary>
    /// The server is unavailable
    /// </summary>
    ServiceUnavailable,
    
    /// <summary>
    /// There was a network problem
    /// </summary>
    NetworkProblem,
    
    /// <summary>
    /// There was a DNS error while connecting
    /// </summary>
    DnsError,
    
    /// <summary>
    /// The connection was cancelled
    /// </summary>
    Cancelled,
    
    /// <summary>
    /// A connection failure occurred because of a timeout
    /// </summary>
    Timeout,
    
    /// <summary>
    /// An unknown error occurred while trying to connect
    /// </summary>
    Other,
    /// <summary>
    /// These later values have no comments; keep them at the end so earlier numeric values stay
    /// stable.
    /// </summary>
    PermissionProblem,
    NotConnected,
    ConnectTimeout,
    ConnectionRefused,
    ConnectionFailed,
    ProtocolViolation,
    IncompatibleVersion
}
