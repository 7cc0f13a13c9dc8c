/*
 * Declares the common packet contract and registers every concrete packet class as a MessagePack
 * union, so any packet can be serialized and deserialized through the IPacket interface alone.
 */
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.Firmware;
using Elmerio.Api.Login;
using Elmerio.Api.ThingManagement;
using Elmerio.Api.ZeroConfiguration;

namespace Elmerio.Api;

// MessagePack writes a union as a key and object pair and uses the integer key to pick the
// concrete class when reading, so each of these 33 keys (0 through 32) must stay unique and
// unchanged for data already written to decode.
[Union(0, typeof(HeartbeatPacket))]
[Union(1, typeof(UpdateNodesFromThingPacket))]
[Union(2, typeof(UpdateNodesFromUserAck))]
[Union(3, typeof(UpdateNodesFromUserPacket))]
[Union(4, typeof(AckToThingPacket))]
[Union(5, typeof(UserSessionCreateAckPacket))]
[Union(6, typeof(UpdateClientNodeSubscriptionPacket))]
[Union(7, typeof(ThingSessionCreatePacket))]
[Union(8, typeof(UserSessionCreatePacket))]
[Union(9, typeof(ThingSessionCreateAckPacket))]
[Union(10, typeof(ClientReceivedSessionCreateAckPacket))]
[Union(11, typeof(AddThingPacket))]
[Union(12, typeof(AddThingResponsePacket))]
[Union(13, typeof(GetThingListPacket))]
[Union(14, typeof(GetThingListResponsePacket))]
[Union(15, typeof(RemoveThingPacket))]
[Union(16, typeof(RemoveThingResponsePacket))]
[Union(17, typeof(LogoutPacket))]
[Union(18, typeof(ProtocolViolationPacket))]
[Union(19, typeof(UpdateFirmwareFromUserPacket))]
[Union(20, typeof(UpdateFirmwareToThingPacket))]
[Union(21, typeof(UpdateFirmwareDataAck))]
[Union(22, typeof(UpdateFirmwareDataAckToUserPacket))]
[Union(23, typeof(UpdateFirmwareCommitFromUserPacket))]
[Union(24, typeof(UpdateFirmwareCommitToThingPacket))]
[Union(25, typeof(UpdateFirmwareBeginFromUserPacket))]
[Union(26, typeof(UpdateFirmwareBeginToThingPacket))]
[Union(27, typeof(ZeroConfigurationPacket))]
[Union(28, typeof(ZeroConfigurationResponsePacket))]
[Union(29, typeof(ZeroConfigurationDeviceInfoRequestPacket))]
[Union(30, typeof(ZeroConfigurationDeviceInfoResponsePacket))]
[Union(31, typeof(UpdateThingPacket))]
[Union(32, typeof(UpdateThingAckPacket))]
public interface IPacket
{
    // Lets code that holds only an IPacket branch on the kind of packet without type checks.
    ElmerioPacketType PacketType { get; }
}
