/*
 * Describes a packet carrying a thing token and a login token.
 */
namespace Elmerio.Api.Login;

public interface ISessionCreatePacket : IPacket
{
    string ThingToken { get; set; }

    string LoginToken { get; set; }
}
