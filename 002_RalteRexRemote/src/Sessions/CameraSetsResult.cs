/*
 * Pairs a list of camera sets with an optional active-set identifier.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record CameraSetsResult(
    IReadOnlyList<CameraSetDto> Sets,
    Guid? Active);
