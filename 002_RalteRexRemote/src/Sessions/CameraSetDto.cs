/*
 * Immutable record for a named Rows-by-Cols grid whose tiles are listed separately.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record CameraSetDto(
    Guid Id,
    string Name,
    int Rows,
    int Cols,
    IReadOnlyList<SetTileDto> Tiles);
