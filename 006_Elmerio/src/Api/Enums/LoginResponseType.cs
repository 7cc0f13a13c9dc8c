/*
 * Lists login outcomes, reported through ISessionCreateAckPacket.Type.
 */
namespace Elmerio.Api.Enums;

public enum LoginResponseType
{
    Success,
    InvalidCredentials,
    Error,
    ProtocolViolation
}
