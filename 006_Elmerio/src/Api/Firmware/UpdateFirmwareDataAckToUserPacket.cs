using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Same layout and keys as UpdateFirmwareDataAck, under a distinct packet type for the user side.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareDataAckToUserPacket: IPacket
{
    /// <inheritdoc/>
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareDataAckToUser;
    
    /// <summary>
    /// The correlation identifier used to match responses to requests in a request–response exchange.
    /// </summary>
    [Key(0)]
    public ushort CorrelationId { get; set; }
    
    /// <summary>
    /// Whether the operation completed successfully
    /// </summary>
    [Key(1)]
    public bool IsSuccess { get; set; }
    
    /// <summary>
    /// Error message when <see cref="IsSuccess"/> is false
    /// </summary>
    [Key(2)]
    public string? ErrorString { get; set; }
    
    /// <summary>
    /// Maximum accepted chunk payload size
    /// </summary>
    [Key(3)]
    public uint MaxChunkSize { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // MaxChunkSize is not included in this string.
        return $"{PacketType} corr_id: {CorrelationId} is_success: {IsSuccess} error: {ErrorString}";
    }
}
