namespace RalteRex.Remote.Sessions;

/// <summary>
/// What was detected in an event, where and moving which way.
/// </summary>
internal sealed record EventDetectionDto(string Label, string Region, string Direction);
