namespace RalteRex.Common.Configuration;

/// <summary>
/// A point of a zone polygon, in coordinates normalised to the frame (0..1).
/// </summary>
public record ConfigPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}
