using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Commit sent to the thing, carrying only the correlation id.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareCommitToThingPacket : IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareCommitToThing;
    
    /// <summary>
    /// The correlation identifier used to match responses to requests in a request–response exchange.
    /// </summary>
    [Key(0)]
    public ushort CorrelationId { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"{PacketType} id = {CorrelationId}";
    }
}
