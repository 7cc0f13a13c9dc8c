using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Chunk sent to the thing; DataLength is sent separately from the length of FirmwareData.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareToThingPacket: IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareToThing;
    
    /// <summary>
    /// The correlation identifier used to match responses to requests in a request–response exchange.
    /// </summary>
    [Key(0)]
    public ushort CorrelationId { get; set; }
    
    /// <summary>
    /// Sequence number of this chunk within the transfer
    /// </summary>
    [Key(1)]
    public ushort PacketIndex { get; set; }
    
    /// <summary>
    /// Byte offset of this chunk from the start of the firmware image
    /// </summary>
    [Key(2)]
    public uint DataIndex { get; set; }
    
    /// <summary>
    /// Size, in bytes, of the firmware payload to be uploaded
    /// </summary>
    [Key(3)]
    public uint DataLength { get; set; }
    
    /// <summary>
    /// Raw firmware bytes for this chunk
    /// </summary>
    [Key(4)]
    public byte[]? FirmwareData { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // Logs the actual array length, not DataLength.
        return $"{PacketType} id = {CorrelationId}, packet_no = {PacketIndex}, data_idx = {DataIndex}, data_len = {FirmwareData?.Length}";
    }
}
