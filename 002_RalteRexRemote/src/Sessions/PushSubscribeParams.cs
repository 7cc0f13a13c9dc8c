/*
 * Record of three strings: an endpoint plus P256dh and Auth values.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record PushSubscribeParams(string Endpoint, string P256dh, string Auth);
