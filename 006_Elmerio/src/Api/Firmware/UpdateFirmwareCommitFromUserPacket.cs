using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Commit request from a user for the thing named by ThingToken, keyed by the same correlation id.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareCommitFromUserPacket: IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareCommitFromUser;
    
    /// <summary>
    /// The correlation identifier used to match responses to requests in a request–response exchange.
    /// </summary>
    [Key(0)]
    public ushort CorrelationId { get; set; }
    
    /// <summary>
    /// Token of the thing to which firmware needs to be uploaded
    /// </summary>
    [Key(1)]
    public string? ThingToken { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"{PacketType} id = {CorrelationId}";
    }
}
