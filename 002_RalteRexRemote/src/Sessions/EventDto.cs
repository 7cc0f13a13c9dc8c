namespace RalteRex.Remote.Sessions;

/// <summary>
/// One event of the history, its time in Unix milliseconds.
/// </summary>
internal sealed record EventDto(
    Guid Id,
    long Time,
    Guid CameraId,
    string CameraName,
    IReadOnlyList<string> EventTypes,
    IReadOnlyList<string> Labels,
    IReadOnlyList<EventDetectionDto> Detections,
    bool HasClip,
    bool HasDetections);
