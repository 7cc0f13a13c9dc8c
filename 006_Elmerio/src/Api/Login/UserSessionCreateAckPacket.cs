/*
 * Reply to a user session request, carrying the result type, topic names, node groups, server
 * time, session token and user names. Two constructors build it: the full one sets every field,
 * and the type-only one leaves the rest null with CurrentTime at default(DateTime). ToString shows
 * the packet type and the result type.
 */
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.Node;

namespace Elmerio.Api.Login;

[MessagePackObject(keyAsPropertyName: false)]
public class UserSessionCreateAckPacket : ISessionCreateAckPacket
{
    public UserSessionCreateAckPacket(LoginResponseType type, string? clientInServerOutTopic, string? clientOutServerInTopic, IReadOnlyList<NodeGroup>? nodes, DateTime currentTime, string? sessionToken, string? username, string? displayName)
    {
        Type = type;
        ClientInServerOutTopic = clientInServerOutTopic;
        ClientOutServerInTopic = clientOutServerInTopic;
        NodeGroups = nodes;
        CurrentTime = currentTime;
        SessionToken = sessionToken;
        Username = username;
        DisplayName = displayName;
    }

    /// <summary>
    /// Every field except Type is left unset, so receivers must handle null topics, a null
    /// NodeGroups and a default CurrentTime.
    /// </summary>
    public UserSessionCreateAckPacket(LoginResponseType type)
    {
        Type = type;
    }
    
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.ClientSessionCreateAck;

    /// <inheritdoc />
    [Key(0)]
    public LoginResponseType Type { get; set; }
    
    [Key(1)]
    public string? ClientInServerOutTopic { get; set; }
    
    [Key(2)]
    public string? ClientOutServerInTopic { get; set; }
    
    /// <summary>
    /// Unlike the ThingNodeGroup list in ThingSessionCreatePacket, each NodeGroup here also carries
    /// the thing Id.
    /// </summary>
    [Key(3)]
    public IReadOnlyList<NodeGroup>? NodeGroups { get; set; }
    
    [Key(4)]
    public DateTime CurrentTime { get; set; }

    [Key(5)]
    public string? SessionToken { get; set; }

    [Key(6)]
    public string? Username { get; set; }

    [Key(7)]
    public string? DisplayName { get; set; }

    public override string ToString()
    {
        return $"{PacketType} type: {Type}";
    }
}
