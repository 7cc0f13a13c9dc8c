/*
 * Session request sent by a thing, carrying its token, a login token, its firmware version and its
 * nodes grouped per thing; ToString prints only the packet type.
 */
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.Node;

namespace Elmerio.Api.Login;

[MessagePackObject(keyAsPropertyName: false)]
public class ThingSessionCreatePacket : ISessionCreatePacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.ThingSessionCreate;
    
    [Key(0)]
    public string? ThingToken { get; set; }
    
    [Key(1)]
    public string? LoginToken { get; set; }
    
    /// <summary>
    /// Wire keys, not declaration order, fix the layout: NodeGroups is key 3 and FirmwareVersion is
    /// key 2, so moving properties is harmless but renumbering keys breaks peers.
    /// </summary>
    [Key(3)]
    public IReadOnlyList<ThingNodeGroup>? NodeGroups { get; set; }

    [Key(2)]
    public string? FirmwareVersion { get; set; }
    
    public override string ToString()
    {
        return $"{PacketType}";
    }
}
