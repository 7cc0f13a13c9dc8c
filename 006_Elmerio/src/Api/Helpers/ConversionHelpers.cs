/*
 * Converts between node objects and their packet form in both directions. ToElmerioNode rebuilds a
 * node, bound to a given thing, from a PacketNode. ToNodeGroups and ToThingNodeGroups bucket nodes
 * by their thing's token and turn each bucket into packet nodes through the private ToPacketNodes
 * and ToPacketNode helpers. Range and enum limits travel as separate attribute objects, so both
 * directions must agree on which attribute class belongs to which NodeType.
 */
using System.ComponentModel;
using Elmerio.Api.Node;
using Elmerio.Node;

namespace Elmerio.Api.Helpers;

public static class ConversionHelpers
{
    private static IReadOnlyList<PacketNode> ToPacketNodes(this IEnumerable<IElmerioNode> nodes)
    {
        return nodes.Select(ToPacketNode).ToList();
    }

    /// <summary>
    /// Only Range and Enum nodes get attributes; every other type is sent with null attributes,
    /// which is why ToElmerioNode reads attributes in just those two cases. The casts rely on Type
    /// matching the concrete class, and a mismatch throws InvalidCastException.
    /// </summary>
    private static PacketNode ToPacketNode(IElmerioNode elmerioNode)
    {
        INodeAttributes? attributes = null;

        if (elmerioNode.Type == NodeType.Range)
        {
            var range = (RangeNode)elmerioNode;
            attributes = new RangeNodeAttributes(range.MinimumValue, range.MaximumValue, range.Step);
        } 
        
        if (elmerioNode.Type == NodeType.Enum)
        {
            attributes = new EnumNodeAttributes(((EnumNode)elmerioNode).AllowedValues);
        }

        return new PacketNode(elmerioNode.Name, elmerioNode.UnitType, elmerioNode.Type, attributes, elmerioNode.IsReadOnly, 
            elmerioNode.Value, elmerioNode.Kind);
    }

    public static ElmerioNode ToElmerioNode(this PacketNode node, IThing thing)
    {
        switch (node.Type)
        {
            case NodeType.BasicValue:
                return new ElmerioNode(node.Name, node.Value, node.Unit, node.IsReadOnly, node.Kind, thing);
            case NodeType.Range:
            {
                // If a Range packet arrives with null attributes, the cast yields null and reading
                // Minimum throws NullReferenceException; a different attribute class throws
                // InvalidCastException.
                var attributes = (RangeNodeAttributes)node.NodeAttributes!;
                return new RangeNode(node.Name, node.Value, attributes.Minimum, attributes.Maximum, attributes.Step,
                    node.Unit, node.Kind, node.IsReadOnly, thing);
            }
            case NodeType.Enum:
            {
                var attributes = (EnumNodeAttributes)node.NodeAttributes!;
                return new EnumNode(node.Name, node.Value, attributes.AllowedValues, node.Unit, node.IsReadOnly,
                    node.Kind, thing);
            }
            case NodeType.Function:
                // Null is passed as the second argument, and the packet's Value, Unit and
                // IsReadOnly are not used for functions.
                return new NodeFunction(node.Name, null, node.Kind, thing);
            default:
                // Any other NodeType, including an undefined integer cast to the enum, ends here.
                throw new InvalidEnumArgumentException();
        }
    }

    public static IReadOnlyList<NodeGroup> ToNodeGroups(this IReadOnlyList<ElmerioNode> nodes)
    {
        // GroupBy keeps the order in which tokens first appear, so nodes of things A, B, A give
        // group A with two nodes, then group B.
        var nodeGroups = nodes
            .GroupBy(n => n.Thing.Token);

        var allNodeGroups = new List<NodeGroup>();
        
        foreach (var nodeGroup in nodeGroups)
        {
            // Id, token and name come from the first node's thing, so all nodes sharing a token
            // are taken to share those values.
            var model = nodeGroup.FirstOrDefault();
            if (model == null)
                continue;
                
            var thing = model.Thing;

            var group = new NodeGroup(
                thing.Id,
                thing.Token,
                thing.Name,
                nodeGroup.ToPacketNodes()
            );

            allNodeGroups.Add(group);
        }

        return allNodeGroups;
    }
    
    /// <summary>
    /// Builds the same groups as ToNodeGroups, but without the thing Id.
    /// </summary>
    public static IReadOnlyList<ThingNodeGroup> ToThingNodeGroups(this IReadOnlyList<ElmerioNode> nodes)
    {
        var nodeGroups = nodes
            .GroupBy(n => n.Thing.Token);

        var allNodeGroups = new List<ThingNodeGroup>();

        foreach (var nodeGroup in nodeGroups)
        {
            var model = nodeGroup.FirstOrDefault();
            if (model == null)
                continue;
                
            var thing = model.Thing;

            var group = new ThingNodeGroup(
                thing.Token,
                thing.Name,
                nodeGroup.ToPacketNodes()
            );

            allNodeGroups.Add(group);
        }

        return allNodeGroups;
    }
}
