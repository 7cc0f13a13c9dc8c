using System.Collections.Generic;
using System.Linq;
using RalteRex.Common.Configuration;

namespace RalteRex.Gui.Configuration;

internal static class MultiCameraViewConfigFactory
{
    /// <summary>
    /// Takes columns before rows, while CreateXnXCameras takes rows first; keep the argument order
    /// in mind when calling either.
    /// </summary>
    public static CameraSetConfig CreateXnY(string name, int columns, int rows)
    {
        return new CameraSetConfig()
        {
            Rows = rows,
            Cols = columns,
            Name = name,
            Cameras = CreateXnXCameras(rows, columns)
        };
    }

    /// <summary>
    /// Produces one camera entry per layout tile, so "2+8" yields 10 entries: the two 2x2 tiles
    /// first, then the 8 single cells.
    /// </summary>
    public static CameraSetConfig Create(string name, GridLayout layout)
    {
        return new CameraSetConfig()
        {
            Rows = layout.Rows,
            Cols = layout.Cols,
            Layout = layout.Id,
            Name = name,
            // Spans aren't stored per camera: the layout defines the geometry and the
            // positions alone determine where each feed goes when (re)built.
            Cameras = new ConfigList<CameraGridItemConfig>(
                layout.Tiles.Select(t => new CameraGridItemConfig { Row = t.Row, Column = t.Column }))
        };
    }

    /// <summary>
    /// Expand UI grid to a list of available cameras
    /// 1 x 1 grid will always give back one <see cref="CameraGridItemConfig"/>
    /// 2 x 1 grid will always give [<see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>]
    /// 3 X 1 grid will always give [<see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>]
    /// 1 X 2 grid will always give [<see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>]
    /// 1 X 3 grid will always give [<see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>]
    /// 2 x 2 grid will always give [<see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>, <see cref="CameraGridItemConfig"/>]
    /// </summary>
    public static ConfigList<CameraGridItemConfig> CreateXnXCameras(int rows, int columns)
    {
        // Row-major fill: a 2-row, 3-column grid gives (0,0),(0,1),(0,2),(1,0),(1,1),(1,2).
        List<CameraGridItemConfig> cameraGridItemConfigs = new List<CameraGridItemConfig>();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                cameraGridItemConfigs.Add(new CameraGridItemConfig() { Row = row, Column = column });
            }
        }

        return new ConfigList<CameraGridItemConfig>(cameraGridItemConfigs);
    }
}
