using System.ComponentModel;

namespace RalteRex.Common.Configuration;

/// <summary>
/// How the colour of a detection box is chosen per item.
/// </summary>
public enum DetectionBoxColorSource
{
    /// <summary>One colour for every box.</summary>
    [Description("Single colour")] Fixed,

    /// <summary>Colour derived from the object class.</summary>
    [Description("By class")] ByClass,

    /// <summary>Colour derived from the track id.</summary>
    [Description("By track id")] ByTrack
}

/// <summary>
/// The outline style of a detection-box stroke.
/// </summary>
public enum DetectionBoxLineStyle
{
    [Description("Solid")] Solid,
    [Description("Dash")] Dash,
    [Description("Dot")] Dot,
    [Description("Dash-dot")] DashDot
}

/// <summary>
/// The marker shape drawn around a detected object.
/// </summary>
public enum DetectionBoxShape
{
    /// <summary>
    /// Explicit values with gaps; if these values are stored or compared as numbers, renumbering
    /// changes the meaning of saved settings.
    /// </summary>
    [Description("Box")] Box = 0,
    [Description("Corners")] Corners = 2,
    [Description("Dot")] Dot = 5,
    [Description("Triangle")] Triangle = 6,
    [Description("Ellipse")] Ellipse = 1,

    // The same shapes under the names the renderer and the settings use.
    Classic = Box,
    Rectangle = Box,
    OpenBrackets = Corners,
    SquareCorners = Corners
}
