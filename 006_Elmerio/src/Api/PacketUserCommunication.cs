/*
 * Defines the packet a user client sends to change node values and call node functions, tagged
 * with a packet id. Also defines an acknowledgement that carries a packet id and reports itself as
 * AckToClient.
 */
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.NodeUpdates;
using Elmerio.Node;

namespace Elmerio.Api
{
    [MessagePackObject]
    public class UpdateNodesFromUserAck : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.AckToClient;

        [Key(0)]
        public int PacketId { get; set; }

        public override string ToString()
        {
            return $"{PacketType} id: {PacketId}";
        }
    }

    [MessagePackObject]
    public class UpdateNodesFromUserPacket : IPacket
    {
        public UpdateNodesFromUserPacket(
            int packetId,
            IReadOnlyList<ValueUpdateItem> valueUpdates,
            IReadOnlyList<FunctionExecutionRequestItem> functionExecutionRequests)
        {
            // Stores both lists as given, without the null-to-empty substitution used for packets
            // from things. ToString reads Count on both lists, so both must be non-null.
            PacketId = packetId;
            ValueUpdates = valueUpdates;
            FunctionExecutionRequests = functionExecutionRequests;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.UpdateNodesFromUser;

        [Key(0)]
        public int PacketId { get; }

        [Key(1)]
        public IReadOnlyList<ValueUpdateItem> ValueUpdates { get; }

        [Key(2)]
        public IReadOnlyList<FunctionExecutionRequestItem> FunctionExecutionRequests { get; }

        public override string ToString()
        {
            return $"{PacketType} id: {PacketId} updates: {ValueUpdates.Count} functionExecutions: {FunctionExecutionRequests.Count}";
        }
    }

}
