namespace RalteRex.Remote;

/// Live event feed, enriched with what a mobile alert consumer needs to decide about a
/// push: which labels fired, whether a clip exists, and the detections wire fields for
/// context. EventTypes stays on the wire as informational breadcrumbs of why the event fired.
public sealed record RemoteEvent(
    Guid Id,
    DateTime TimestampUtc,
    Guid CameraId,
    string CameraName,
    IReadOnlyList<string> EventTypes,
    IReadOnlyList<string> Labels,
    IReadOnlyList<RemoteEventDetection> Detections,
    bool HasClip,
    bool HasDetections);

/// Detection fields an alert consumer needs, without the BoundingBox JSON blob the
/// events page ships (a mobile alert has no overlay to draw it on).
public sealed record RemoteEventDetection(string Label, string Region, string Direction);

/// Event-history query: a UTC cursor plus an optional camera/label filter so
/// "events of camera X with label Y" arrives already filtered instead of forcing a
/// client-side walk backward until enough match.
public sealed record RemoteEventQuery(
    DateTime? BeforeUtc, int Limit, Guid? CameraId, string? Label);
