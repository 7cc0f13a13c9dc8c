/*
 * Defines the packets used between a thing and the server: acknowledgements, heartbeats, logout,
 * protocol violation, subscription toggling, and the batched node update sent from a thing. Each
 * packet reports a fixed ElmerioPacketType through a property that is excluded from serialization,
 * so the type is never part of the encoded body. UpdateNodesFromThingPacket is the most involved.
 * It turns any missing list into a shared empty array, so IsEmpty and ToString can count items
 * without null checks.
 */
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api
{
    [MessagePackObject]
    public class AckToThingPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.AckToThing;

        /// <summary>
        /// Settable, unlike most ids here, so it can be assigned after construction or filled
        /// through the setter during deserialization.
        /// </summary>
        [Key(0)]
        public int PacketId { get; set; }

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    /// <summary>
    /// Has no keyed members, so its body encodes as an empty array and the packet carries meaning
    /// only through its type.
    /// </summary>
    [MessagePackObject]
    public class ClientReceivedSessionCreateAckPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ClientReceivedCreateSessionAck;

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class HeartbeatPacket : IPacket
    {
        public HeartbeatPacket(int heartbeatNumber)
        {
            HeartbeatNumber = heartbeatNumber;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.Heartbeat;

        [Key(0)]
        public int HeartbeatNumber { get; }

        public override string ToString()
        {
            // Example: a HeartbeatNumber of 7 prints as "Heartbeat seq: 7".
            return $"{PacketType} seq: {HeartbeatNumber}";
        }
    }

    [MessagePackObject]
    public class LogoutPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.Logout;

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class ProtocolViolationPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ProtocolViolation;

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class UpdateClientNodeSubscriptionPacket : IPacket
    {
        public UpdateClientNodeSubscriptionPacket(bool subscriptionsEnabled)
        {
            SubscriptionsEnabled = subscriptionsEnabled;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.UpdateClientNodeSubscription;

        [Key(0)]
        public bool SubscriptionsEnabled { get; }

        public override string ToString()
        {
            return $"{PacketType} subscriptionsEnabled: {SubscriptionsEnabled}";
        }
    }

    [MessagePackObject]
    public class UpdateNodesFromThingPacket : IPacket
    {
        public UpdateNodesFromThingPacket(int packetId,
            IReadOnlyList<Elmerio.Api.Node.NodeGroup> newNodes = null,
            IReadOnlyList<Elmerio.Node.NodeId> removedNodes = null,
            IReadOnlyList<NodeUpdates.ValueUpdateItem> valueUpdates = null,
            IReadOnlyList<NodeUpdates.NodeUpdateResulItem> updateResults = null,
            IReadOnlyList<NodeUpdates.FunctionExecutionResponseItem> functionExecutionResponses = null
        )
        {
            PacketId = packetId;
            // Any null list is replaced by a zero-length array, so every list property is non-null
            // after construction. One array per element type is shared by all instances.
            NewNodeGroups = newNodes ?? EmptyNewNodes;
            RemovedNodes = removedNodes ?? EmptyRemovedNodes;
            ValueUpdates = valueUpdates ?? EmptyValueUpdates;
            UpdateResults = updateResults ?? EmptyUpdateResults;
            FunctionExecutionResponses = functionExecutionResponses ?? EmptyFunctionResponses;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.UpdateNodesFromThing;

        [Key(0)]
        public int PacketId { get; }

        [Key(1)]
        public IReadOnlyList<Elmerio.Api.Node.NodeGroup> NewNodeGroups { get; }

        [Key(2)]
        public IReadOnlyList<Elmerio.Node.NodeId> RemovedNodes { get; }

        [Key(3)]
        public IReadOnlyList<NodeUpdates.ValueUpdateItem> ValueUpdates { get; }

        [Key(4)]
        public IReadOnlyList<NodeUpdates.NodeUpdateResulItem> UpdateResults { get; }

        [Key(5)]
        public IReadOnlyList<NodeUpdates.FunctionExecutionResponseItem> FunctionExecutionResponses { get; }

        /// <summary>
        /// True only when all five lists are empty. A packet carrying just one removed node id, or
        /// just one function response, is not empty.
        /// </summary>
        [IgnoreMember]
        public bool IsEmpty
        {
            get
            {
                return
                    NewNodeGroups.Count == 0 &&
                    RemovedNodes.Count == 0 &&
                    ValueUpdates.Count == 0 &&
                    UpdateResults.Count == 0 &&
                    FunctionExecutionResponses.Count == 0;

            }
        }

        /// <summary>
        /// These static fields are initialized before their first use inside the constructor, even
        /// though they are declared after it.
        /// </summary>
        private static readonly Api.Node.NodeGroup[] EmptyNewNodes = [];
        private static readonly Elmerio.Node.NodeId[] EmptyRemovedNodes = [];
        private static readonly NodeUpdates.ValueUpdateItem[] EmptyValueUpdates = [];
        private static readonly NodeUpdates.NodeUpdateResulItem[] EmptyUpdateResults = [];
        private static readonly NodeUpdates.FunctionExecutionResponseItem[] EmptyFunctionResponses = [];

        /// <summary>
        /// Adds a segment only for non-empty lists, always in the order updates, new, removed,
        /// updateResults, function responses. With 3 value updates and 1 removed node it prints
        /// "UpdateNodesFromThing updates: 3, removed : 1". An empty packet prints the type followed
        /// by a single space.
        /// </summary>
        public override string ToString()
        {
            var list = new List<string>();

            if (ValueUpdates.Count > 0)
            {
                list.Add($"updates: {ValueUpdates.Count}");
            }

            if (NewNodeGroups.Count > 0)
            {
                list.Add($"new : {NewNodeGroups.Count}");
            }

            if (RemovedNodes.Count > 0)
            {
                list.Add($"removed : {RemovedNodes.Count}");
            }

            if (UpdateResults.Count > 0)
            {
                list.Add($"updateResults : {UpdateResults.Count}");
            }

            if (FunctionExecutionResponses.Count > 0)
            {
                list.Add($"function responses: {FunctionExecutionResponses.Count}");
            }

            return $"{PacketType} {string.Join(", ", list)}";
        }
    }
}
