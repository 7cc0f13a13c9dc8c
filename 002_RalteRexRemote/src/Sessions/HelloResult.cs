/*
 * Immutable record holding a name, version string, capability list and push key.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record HelloResult(
    string Name,
    string Version,
    IReadOnlyList<string> Capabilities,
    string PushKey);
