/*
 * Identifies a node by device id and node name, and serializes through MessagePack under keys 0
 * and 1. Equality works two ways: the object overrides match both fields, and the
 * IEqualityComparer members let an instance serve as a comparer. ToString joins the fields as
 * "device:node".
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace Elmerio.Node
{

    [MessagePackObject()]
    public class NodeId : IEqualityComparer<NodeId>
    {
        public NodeId(string deviceId, string nodeName)
        {
            DeviceId = deviceId;
            NodeName = nodeName;
        }

        [Key(0)]
        public string DeviceId { get; }

        [Key(1)]
        public string NodeName { get; }

        public bool IsEqual(NodeId other)
        {
            // A null argument fails the pattern and yields false.
            if (other is NodeId key)
                return string.Equals(DeviceId, key.DeviceId) && string.Equals(NodeName, key.NodeName);

            return false;
        }

        public bool Equals(NodeId x, NodeId y) => x.IsEqual(y);

        public int GetHashCode(NodeId obj) => obj.DeviceId.GetHashCode() ^ obj.NodeName.GetHashCode();

        public override bool Equals(object obj) =>
            obj is NodeId other && DeviceId == other.DeviceId && NodeName == other.NodeName;

        /// <summary>
        /// EqualityComparer&lt;string&gt;.Default is used so that a null field hashes without
        /// throwing.
        /// </summary>
        public override int GetHashCode() => ((unchecked(-51073604 * -1521134295) + EqualityComparer<string>.Default.GetHashCode(DeviceId)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(NodeName);

        public override string ToString()
        {
            return DeviceId + ":" + NodeName;
        }
    }
}
