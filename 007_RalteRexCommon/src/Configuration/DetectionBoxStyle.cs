/*
 * Default detection box appearance: outline shape, colour source, thickness, line style and corner
 * radius, plus optional fill, dot, label and edge ticks.
 */
namespace RalteRex.Common.Configuration;

/// <summary>Global default style for detection boxes, read by the stream and preview rendering.</summary>
public record DetectionBoxStyle
{
    public DetectionBoxShape Shape { get; set; } = DetectionBoxShape.Rectangle;
    public DetectionBoxColorSource ColorSource { get; set; } = DetectionBoxColorSource.Fixed;
    /// <summary>
    /// Colours are stored as hex strings such as #ADFF2F.
    /// </summary>
    public string Color { get; set; } = "#ADFF2F";
    public double Thickness { get; set; } = 1.5;
    public DetectionBoxLineStyle LineStyle { get; set; } = DetectionBoxLineStyle.Dash;
    public double CornerRadius { get; set; } = 4.0;

    public bool FillUseBorderColor { get; set; } = true;
    public string? FillColor { get; set; } = "#ADFF2F";
    /// <summary>
    /// No initializer, so opacity starts at 0 even though FillColor is preset.
    /// </summary>
    public double FillOpacity { get; set; }

    public bool DotUseBorderColor { get; set; } = true;
    public string? DotColor { get; set; } = "#ADFF2F";
    public double DotRadius { get; set; } = 5.0;

    public bool ShowLabel { get; set; } = true;
    public bool ShowEdgeTicks { get; set; } = true;
}
