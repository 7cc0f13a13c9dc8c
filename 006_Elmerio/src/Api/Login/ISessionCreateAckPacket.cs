using Elmerio.Api.Enums;

namespace Elmerio.Api.Login;

public interface ISessionCreateAckPacket : IPacket
{
    /// <summary>
    /// Anything other than Success means the two topic properties should not be relied on.
    /// </summary>
    LoginResponseType Type { get; set; }

    /// <summary>
    /// Server will let the tag know what topic to expect packets coming from it
    /// </summary>
    public string ClientInServerOutTopic { get; set; }

    /// <summary>
    /// Server lets client know what topic the server is listening on. This tells the client
    /// what topic it should send packets to. 
    /// </summary>
    public string ClientOutServerInTopic { get; set; }
}
