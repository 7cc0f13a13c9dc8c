/*
 * Record holding one camera Guid, compared by value, not reference.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record CameraParams(Guid CameraId);
