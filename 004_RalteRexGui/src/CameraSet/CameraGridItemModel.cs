/*
 * Holds one camera's placement in a grid, meaning its row and column, along with whether it is
 * shown fullscreen.
 */
using RalteRex.Gui.LiveCamera;

namespace RalteRex.Gui.CameraSet;

public class CameraGridItemModel
{
    public CameraGridItemModel(LiveCameraModel camera, int row, int col, bool isFullscreen)
    {
        Camera = camera;
        Row = row;
        Column = col;
        IsFullscreen = isFullscreen;
    }

    public LiveCameraModel Camera { get; set; }

    public int Row { get; private set; }

    public int Column { get; private set; }

    public bool IsFullscreen { get; set; }

    /// <summary>
    /// Row and Column have private setters, so callers can move an item only through this method.
    /// </summary>
    public void UpdateLocation(int row, int column)
    {
        Row = row;
        Column = column;
    }
}
