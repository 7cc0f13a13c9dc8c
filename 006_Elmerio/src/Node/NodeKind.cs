namespace Elmerio.Node;

/// <summary>
/// Statistics is filled in by Elmerio, while StatisticsCustom is not, because it is not present on
/// every Thing.
/// </summary>
public enum NodeKind
{
    /// <summary>
    /// The node is a regular node
    /// </summary>
    Normal,
    
    /// <summary>
    /// The node is a statistics node, auto updated by Elmerio. 
    /// </summary>
    Statistics,
    
    /// <summary>
    /// The node is a custom statistics node, not handled by Elmerio as it isn't available on every Thing. 
    /// </summary>
    StatisticsCustom,
    
    /// <summary>
    /// The node is active in the device settings manager
    /// </summary>
    Settings,
    
    /// <summary>
    /// Elmerio settings which are sent and will be retrieved from the cloud (e.g update interval)
    /// </summary>
    CloudSettings,

    /// <summary>
    /// The node reports a reading of the thing (e.g. its uptime) that clients listen to.
    /// </summary>
    Listener
}
