using System;
using RalteRex.Common.Configuration;

namespace RalteRex.Gui.Configuration;

/// <summary>
/// A named grid of cameras; when Layout names a preset, Rows and Cols are copied from that preset
/// when the set is created.
/// </summary>
public record CameraSetConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public int Rows { get; set; } 
    public int Cols { get; set; } 
    /// <summary>
    /// Id of the <see cref="GridLayout"/> preset this set uses. Null (or unknown)
    /// means a plain uniform <see cref="Rows"/>x<see cref="Cols"/> grid.
    /// </summary>
    public string? Layout { get; set; }
    /// <summary>
    /// Holds one entry per tile of the layout, in the layout's tile order.
    /// </summary>
    public ConfigList<CameraGridItemConfig> Cameras { get; set; } = new ();
}
