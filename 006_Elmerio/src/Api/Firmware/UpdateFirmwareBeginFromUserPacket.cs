using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.Firmware;

/// <summary>
/// Starts a user's firmware upload for the thing named by ThingToken; FirmwareSize and FirmwareMd5
/// describe the whole image.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UpdateFirmwareBeginFromUserPacket: IPacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UpdateFirmwareBeginFromUser;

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
    /// Total size, in bytes, of the firmware image to be uploaded
    /// </summary>
    [Key(2)]
    public ulong FirmwareSize { get; set; }
    
    /// <summary>
    /// MD5 checksum of the full firmware image
    /// </summary>
    [Key(3)]
    public string? FirmwareMd5 { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // Prints the thing token and the MD5, but not the size or correlation id.
        return $"{PacketType} thing = {ThingToken}, md5 = {FirmwareMd5}";
    }
}
