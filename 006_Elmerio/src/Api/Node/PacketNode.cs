/*
 * Defines the MessagePack shapes that describe nodes. A PacketNode holds one node's description
 * and current value, and NodeGroup or ThingNodeGroup bundle a sequence of nodes under a thing's
 * token and name. NodeGroup also carries the thing's numeric id. Node attributes take one of two
 * forms: a list of allowed values, or a minimum, maximum and step range. Every type is immutable
 * once constructed. Each member's integer Key is its position in the encoded array, so a key must
 * not be renumbered or reused if peers are to keep reading the data.
 */
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.Helpers;
using Elmerio.Node;
using Elmerio.Value;

namespace Elmerio.Api.Node
{
    [MessagePackObject]
    public class EnumNodeAttributes : INodeAttributes
    {
        /// <summary>
        /// Stores the list exactly as given, with no copy and no null check, so an empty list stays
        /// empty.
        /// </summary>
        public EnumNodeAttributes(IReadOnlyList<IElmerioValue> allowedValues)
        {
            AllowedValues = allowedValues;
        }

        [Key(0)]
        public IReadOnlyList<IElmerioValue> AllowedValues { get; }
    }

    [MessagePackObject]
    public class NodeGroup
    {
        public NodeGroup(int thingId,
            string thingToken,
            string thingName,
            IEnumerable<PacketNode> nodes)
        {
            ThingId = thingId;
            ThingToken = thingToken;
            ThingName = thingName;
            Nodes = nodes;
        }

        [Key(0)]
        public int ThingId { get; }

        [Key(1)]
        public string ThingToken { get; }

        [Key(2)]
        public string ThingName { get; }

        /// <summary>
        /// Declared as IEnumerable, so a lazily built sequence passed to the constructor is
        /// enumerated when the group is serialized, not when it is created.
        /// </summary>
        [Key(3)]
        public IEnumerable<PacketNode> Nodes { get; }
    }

    [MessagePackObject]
    public class PacketNode
    {
        public PacketNode(
            string name,
            ElmerioUnit unit,
            NodeType type,
            INodeAttributes nodeAttributes,
            bool isReadOnly,
            IElmerioValue value,
            NodeKind kind)
        {
            Name = name;
            Unit = unit;
            Type = type;
            NodeAttributes = nodeAttributes;
            IsReadOnly = isReadOnly;
            Value = value;
            Kind = kind;
        }

        [Key(0)]
        public string Name { get; }

        [Key(1)]
        public ElmerioUnit Unit { get; }

        [Key(2)]
        public NodeType Type { get; }

        [Key(3)]
        public INodeAttributes NodeAttributes { get; }

        [Key(4)]
        public bool IsReadOnly { get; }

        [Key(5)]
        public IElmerioValue Value { get; }

        [Key(6)]
        public NodeKind Kind { get; }
    }
    

    [MessagePackObject]
    public class RangeNodeAttributes : INodeAttributes
    {
        public RangeNodeAttributes(
            IElmerioValue minimum,
            IElmerioValue maximum,
            IElmerioValue step)
        {
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
        }

        /// <summary>
        /// These three members are written and read through ElmerioValueFormatter, while the
        /// value-holding members of PacketNode and EnumNodeAttributes carry no formatter attribute.
        /// </summary>
        [Key(0)]
        [MessagePackFormatter(typeof(ElmerioValueFormatter))]
        public IElmerioValue Minimum { get; }

        [Key(1)]
        [MessagePackFormatter(typeof(ElmerioValueFormatter))]
        public IElmerioValue Maximum { get; }

        [Key(2)]
        [MessagePackFormatter(typeof(ElmerioValueFormatter))]
        public IElmerioValue Step { get; }
    }

    /// <summary>
    /// Matches NodeGroup minus the numeric thing id, which shifts every key down by one. ThingToken
    /// is key 0 here but key 1 in NodeGroup, so the two encodings are not interchangeable.
    /// </summary>
    [MessagePackObject]
    public class ThingNodeGroup
    {
        public ThingNodeGroup(string thingToken,
            string thingName,
            IEnumerable<PacketNode> nodes)
        {
            ThingToken = thingToken;
            ThingName = thingName;
            Nodes = nodes;
        }

        [Key(0)]
        public string ThingToken { get; }

        [Key(1)]
        public string ThingName { get; }

        [Key(2)]
        public IEnumerable<PacketNode> Nodes { get; }
    }
}
