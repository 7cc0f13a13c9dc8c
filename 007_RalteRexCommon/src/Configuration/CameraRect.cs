namespace RalteRex.Common.Configuration;

/// <summary>
/// A rectangle in coordinates normalised to the frame (0..1), e.g. a detection area.
/// </summary>
public record CameraRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
