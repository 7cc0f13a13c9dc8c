namespace RalteRex.Remote.Sessions;

/// <summary>
/// The m-line the camera's track is on; Quality is null for a passed-through stream.
/// </summary>
internal sealed record StreamOpenResult(string? Mid, QualityDto? Quality);
