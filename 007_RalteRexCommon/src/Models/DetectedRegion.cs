namespace RalteRex.Common.Models;

/// <summary>
/// A region a trigger currently matches: its label, centre and velocity in normalised frame
/// coordinates.
/// </summary>
public record DetectedRegion(string Label, float CenterX, float CenterY, float VelocityX, float VelocityY);
