/*
 * Enumerates the kinds of packet on the Elmerio protocol, which each IPacket reports through its
 * PacketType property. Members take implicit values 0 through 32 in declaration order, so
 * inserting or reordering a member changes the number of every member after it.
 */
namespace Elmerio.Api.Enums;

public enum ElmerioPacketType
{
    Heartbeat,
    UpdateNodesFromThing,
    AckToClient,
    UpdateNodesFromUser,
    AckToThing,
    ClientSessionCreateAck,
    UpdateClientNodeSubscription,
    ThingSessionCreate,
    UserSessionCreate,
    ThingSessionCreateAck,
    ClientReceivedCreateSessionAck,
    AddThingPacket,
    AddThingResponse, 
    GetThingList, 
    GetThingListResponse,
    RemoveThing,
    RemoveThingResponse,
    Logout,
    ProtocolViolation,
    UpdateFirmwareFromUser,
    UpdateFirmwareToThing,
    UpdateFirmwareDataAck,
    UpdateFirmwareDataAckToUser,
    UpdateFirmwareCommitFromUser,
    UpdateFirmwareCommitToThing,
    UpdateFirmwareBeginFromUser,
    UpdateFirmwareBeginToThing,
    ZeroConfiguration,
    ZeroConfigurationResponse,
    ZeroConfigurationDeviceInfoRequest,
    ZeroConfigurationDeviceInfoResponse,
    UpdateThingPacket,
    UpdateThingAck,
}
