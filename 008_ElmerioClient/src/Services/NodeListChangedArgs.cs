/*
 * Event data for a change to the node list: nodes added, node ids removed and value updates. Null
 * arguments are replaced by empty lists, so handlers can iterate over them without null checks.
 */
using Elmerio.Node;
using Elmerio.Api.NodeUpdates;

namespace Elmerio.Client.Services;

public class NodeListChangedArgs(
    IReadOnlyList<Node.ClientNode>? newNodes,
    IReadOnlyList<NodeId>? removedNodes,
    IReadOnlyList<ValueUpdateItem>? valueUpdates) : EventArgs
{
    /// <summary>
    /// Shared zero-length arrays, reused by every instance whenever an argument is null.
    /// </summary>
    private static Node.ClientNode[] EmptyNodeList = new Node.ClientNode[0]; 
    private static NodeId[] EmptyNodeId = new NodeId[0]; 
    private static ValueUpdateItem[] EmptyValueUpdateItems = new ValueUpdateItem[0];
    
    public IReadOnlyList<Node.ClientNode> NewNodes { get; } = newNodes ?? EmptyNodeList;
    
    public IReadOnlyList<NodeId> RemovedNodes { get; } = removedNodes ?? EmptyNodeId;

    public IReadOnlyList<ValueUpdateItem> ValueUpdates { get; } = valueUpdates ?? EmptyValueUpdateItems;
}
