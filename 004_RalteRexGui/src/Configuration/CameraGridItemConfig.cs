/*
 * Records which camera fills one grid cell and whether it shows fullscreen.
 */
using System;

namespace RalteRex.Gui.Configuration;

public record CameraGridItemConfig
{
    public Guid CameraId { get; set; } = Guid.Empty;
    public int Row { get; set; }
    public int Column { get; set; }
    public bool IsFullscreen { get; set; }
}
