using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Api.Login.Credentials;

namespace Elmerio.Api.Login;

/// <summary>
/// Positional array layout keyed 0 to 4.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class UserSessionCreatePacket: ISessionCreatePacket
{
    [IgnoreMember] public ElmerioPacketType PacketType => ElmerioPacketType.UserSessionCreate;
    
    [Key(0)]
    public string? ThingToken { get; set; }
    
    [Key(1)]
    public string? LoginToken { get; set; }
    
    /// <summary>
    /// The credentials to access the elmerio server
    /// </summary>
    [Key(2)]
    public IElmerioCredential? Credential { get; set; }

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    [Key(3)]
    public bool NodeValueChangeSubscriptionEnabled { get; set; }

    /// <summary>
    /// Hardware ID of the user's device
    /// </summary>
    [Key(4)]
    public string? HardwareId { get; set; }

    /// <summary>
    /// Prints only the packet type, so credentials never appear in the string.
    /// </summary>
    public override string ToString()
    {
        return $"{PacketType}";
    }
}
