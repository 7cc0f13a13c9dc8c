/*
 * Immutable record describing one camera: identity, name, online state, optional codec, frame
 * size, support flag.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record CameraDto(
    Guid Id,
    string Name,
    bool Online,
    string? Codec,
    int Width,
    int Height,
    bool Supported);
