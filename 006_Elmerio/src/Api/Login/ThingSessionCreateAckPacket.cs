/*
 * Reply sent to a thing after it requests a session, carrying the result type, the two topic names
 * and the current time. ToString prints only the packet type and hides the other fields.
 */
using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Login;

[MessagePackObject(keyAsPropertyName: false)]
public class ThingSessionCreateAckPacket : ISessionCreateAckPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.ThingSessionCreateAck;

    /// <inheritdoc />
    [Key(0)]
    public LoginResponseType Type { get; set; }

    [Key(1)]
    public string? ClientInServerOutTopic { get; set; }
    
    [Key(2)]
    public string? ClientOutServerInTopic { get; set; }
    
    [Key(3)]
    public DateTime CurrentTime { get; set; }

    public override string ToString()
    {
        return $"{PacketType}";
    }
}
