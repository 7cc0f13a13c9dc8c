namespace RalteRex.Remote.Sessions;

/// <summary>
/// Whether detections are now sent for the camera; false when they were turned off or the camera
/// has no detection source.
/// </summary>
internal sealed record DetectionsSubscribeResult(bool Enabled);
