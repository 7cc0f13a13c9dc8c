/*
 * Defines the zero-configuration exchange. A device info request is answered with a default name.
 * A configuration packet carries a thing name, token, API server, port and a list of Wi-Fi
 * networks, and an empty packet serves as the response. The configuration packet and the network
 * entries use string keys, so MessagePack encodes them as maps with those exact names. The device
 * info response uses an integer key and encodes as an array.
 */
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.ZeroConfiguration
{
    [MessagePackObject]
    public class PacketWifiNetwork
    {
        /// <summary>
        /// These key strings are the field names in the encoded map. Renaming one changes what
        /// peers must look up to read the field.
        /// </summary>
        [Key("name")]
        public string Name { get; set; }
        [Key("password")]
        public string Password { get; set; }
    }

    [MessagePackObject]
    public class ZeroConfigurationDeviceInfoRequestPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ZeroConfigurationDeviceInfoRequest;

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class ZeroConfigurationDeviceInfoResponsePacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ZeroConfigurationDeviceInfoResponse;

        [Key(0)]
        public string DefaultName { get; set; }

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class ZeroConfigurationPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ZeroConfiguration;

        [Key("thing_name")]
        public string ThingName { get; set; }
        [Key("token")]
        public string Token { get; set; }
        [Key("api_server")]
        public string ApiServer { get; set; }
        [Key("api_port")]
        public int ApiPort { get; set; }
        [Key("wifi_networks")]
        public List<PacketWifiNetwork> WifiNetworks { get; set; }

        /// <summary>
        /// Prints only the type, so the token and Wi-Fi passwords do not appear in output produced
        /// by ToString.
        /// </summary>
        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class ZeroConfigurationResponsePacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.ZeroConfigurationResponse;

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }
}
