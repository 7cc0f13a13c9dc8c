namespace Elmerio.Api.NodeUpdates;

/// <summary>
/// Only two outcomes exist, so callers cannot report partial success.
/// </summary>
public enum DeviceNodeUpdateResultType
{
    /// <summary>
    /// The update operation returned a success result
    /// </summary>
    Success,
    
    /// <summary>
    /// The update operation returned a failure result
    /// </summary>
    Failure
}
