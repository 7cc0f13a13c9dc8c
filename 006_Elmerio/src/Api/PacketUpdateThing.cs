/*
 * Defines a packet that carries a thing's id, token and name in settable Key-numbered members, and
 * its acknowledgement, which carries a packet id. UpdateThingPacket has no ToString override, so
 * it prints its full type name.
 */
using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api
{

    [MessagePackObject]
    public class UpdateThingPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.UpdateThingPacket;
        [Key(0)]
        public int ThingId { get; set; }
        [Key(1)]
        public string ThingToken { get; set; }
        [Key(2)]
        public string ThingName { get; set; }
    }

    [MessagePackObject]
    public class UpdateThingAckPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.UpdateThingAck;
        [Key(0)]
        public int PacketId { get; set; }

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }
}
