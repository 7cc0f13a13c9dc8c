using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Begin packet forwarded to the thing: like the user packet but without a thing token, so the keys
/// shift down by one.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareBeginToThingPacket : IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareBeginToThing;

    /// <summary>
    /// The correlation identifier used to match responses to requests in a request–response exchange.
    /// </summary>
    [Key(0)]
    public ushort CorrelationId { get; set; }
    
    /// <summary>
    /// Total size, in bytes, of the firmware image to be uploaded
    /// </summary>
    [Key(1)]
    public ulong FirmwareSize { get; set; }
    
    /// <summary>
    /// MD5 checksum of the full firmware image
    /// </summary>
    [Key(2)]
    public string? FirmwareMd5 { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"{PacketType} id = {CorrelationId}, firmware_size = {FirmwareSize}, md5 = {FirmwareMd5}";
    }
}
