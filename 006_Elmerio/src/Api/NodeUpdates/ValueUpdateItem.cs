/*
 * Pairs a node identifier with a value, serialized as keys 0 and 1; NodeId is fixed at
 * construction, while Value can be replaced later.
 */
using MessagePack;
using Elmerio.Node;
using Elmerio.Value;

namespace Elmerio.Api.NodeUpdates;

[MessagePackObject(keyAsPropertyName: false)]
public class ValueUpdateItem
{
    public ValueUpdateItem(NodeId nodeId, IElmerioValue value)
    {
        NodeId = nodeId;
        Value = value;
    }

    [Key(0)]
    public NodeId NodeId { get; }
    [Key(1)]
    public IElmerioValue Value { get; set; }
}
