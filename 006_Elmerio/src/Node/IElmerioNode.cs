using Elmerio.Value;

namespace Elmerio.Node;

/// <summary>
/// Defines a Elmerio Node
/// </summary>
public interface IElmerioNode 
{
    /// <summary>
    /// The name of the node visible to the cloud
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Provides the value of the node through the interface
    /// </summary>
    IElmerioValue Value { get; set; }

    /// <summary>
    /// The type of unit the value of this node represents
    /// </summary>
    ElmerioUnit UnitType { get; }

    /// <summary>
    /// The node Id
    /// </summary>
    NodeId NodeId { get; }

    /// <summary>
    /// The type of node
    /// </summary>
    NodeType Type { get; }

    /// <summary>
    /// The "kind" of node. Each kind is treated differently by the cloud and interfaces
    /// </summary>
    NodeKind Kind { get; }
    
    /// <summary>
    /// Whether the node is read-only or not
    /// </summary>
    public bool IsReadOnly { get; }

    /// <summary>
    /// Sets a node to a raw ElmerioValue. Does not check sanity of Unit Type, etc.
    /// </summary>
    /// <param name="value"></param>
    void SetValue(IElmerioValue value);

    /// <summary>
    /// Sets the value to that of the primite type provided
    /// </summary>
    /// <param name="value"></param>
    /// <typeparam name="TValue"></typeparam>
    void Set<TValue>(TValue value);
}
