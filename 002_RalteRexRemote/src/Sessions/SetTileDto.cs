/*
 * One grid tile placed by row and column, spanning cells, optionally holding a camera.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record SetTileDto(int Row, int Col, int RowSpan, int ColSpan, Guid? CameraId);
