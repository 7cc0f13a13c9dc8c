using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// One chunk from the user. PacketIndex is a ushort, which caps a transfer at 65536 chunks before
/// it wraps.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareFromUserPacket: IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareFromUser;
    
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
    
    /// <summary>
    /// Sequence number of this chunk within the transfer
    /// </summary>
    [Key(2)]
    public ushort PacketIndex { get; set; }
    
    /// <summary>
    /// Byte offset of this chunk from the start of the firmware image
    /// </summary>
    [Key(3)]
    public uint DataIndex { get; set; }
    
    /// <summary>
    /// Raw firmware bytes for this chunk
    /// </summary>
    [Key(4)]
    public byte[]? FirmwareData { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // data_len is empty when FirmwareData is null.
        return $"{PacketType} id = {CorrelationId}, token = {ThingToken}, packet_no = {PacketIndex}, data_idx = {DataIndex}, data_len = {FirmwareData?.Length}";
    }
}
