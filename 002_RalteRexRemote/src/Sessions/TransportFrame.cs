/*
 * Pairs a type string with string data to form one frame.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record TransportFrame(string Type, string Data);
