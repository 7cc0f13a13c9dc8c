namespace RalteRex.Common.Models;

/// <summary>
/// A detection picked by the user: the track id within the named detection layer.
/// </summary>
public readonly record struct DetectionSelection(string LayerName, int TrackId);
