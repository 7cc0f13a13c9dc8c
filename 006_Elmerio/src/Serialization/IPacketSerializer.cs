using Elmerio.Api;

namespace Elmerio.Serialization;

/// <summary>
/// The compress flag must match on both sides, since a frame written compressed must also be read
/// with compress set to true.
/// </summary>
public interface IPacketSerializer
{
    /// <summary>
    /// Serializes a packet to generate an on-wire frame
    /// </summary>
    /// <param name="packet"></param>
    /// <param name="compress"></param>
    /// <returns></returns>
    byte[] SerializePacket(IPacket packet, bool compress = false);

    /// <summary>
    /// Deserializes an on-wire frame to generate a valid packet
    /// </summary>
    /// <param name="data"></param>
    /// <param name="compress"></param>
    /// <returns></returns>
    IPacket DeserializePacket(byte[] data, bool compress = false);
}
