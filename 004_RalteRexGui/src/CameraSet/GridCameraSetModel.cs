/*
 * Holds one named grid of cameras: its layout and, for each tile, the camera shown there and its
 * fullscreen flag. LoadCameras fills it from a CameraSetConfig, looking up camera ids in the
 * CameraRepository, and GetSettings turns it back into a config. Unload releases each assigned
 * camera to the repository. CameraUpdated replaces the item at one cell when a tile's camera
 * changes.
 */
using RalteRex.Common.Configuration;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.Services;
using NLog;

namespace RalteRex.Gui.CameraSet;

public class GridCameraSetModel
{
    public delegate GridCameraSetModel Factory();

    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly CameraRepository _cameraRepository;

    public GridCameraSetModel(CameraRepository cameraRepository)
    {
        _cameraRepository = cameraRepository;
    }

    public Guid Id { get; internal set; }

    public List<CameraGridItemModel> CameraItems { get; set; } = new();
    public string Name { get; internal set; } = string.Empty;

    /// <summary>
    /// Defaults to a 1 by 1 uniform layout until LoadCameras sets it from the config.
    /// </summary>
    public GridLayout Layout { get; private set; } = GridLayouts.Uniform(1, 1);

    public int Rows { get; internal set; }
    public int Columns { get; internal set; }

    /// <summary>
    /// Items are appended to CameraItems, not replaced. Each layout tile gets an item, with a null
    /// camera when the config has no entry at that row and column; config entries that match no
    /// tile are ignored.
    /// </summary>
    internal void LoadCameras(CameraSetConfig settings)
    {
        Id = settings.Id;
        Name = settings.Name;
        Layout = GridLayouts.Get(settings);

        Rows = Layout.Rows;
        Columns = Layout.Cols;
        foreach (var tile in Layout.Tiles)
        {
            var item = settings.Cameras.FirstOrDefault(c => c.Column == tile.Column && c.Row == tile.Row);
            LiveCameraModel? cameraModel = null;

            if (item != null)
            {
                cameraModel = _cameraRepository.Get(item.CameraId);
            }

            CameraItems.Add(new CameraGridItemModel(cameraModel, tile.Row, tile.Column, item?.IsFullscreen ?? false));
        }
    }

    /// <summary>
    /// Items without a camera are saved with Guid.Empty as the camera id, and Rows and Columns are
    /// saved as loaded.
    /// </summary>
    public CameraSetConfig GetSettings()
    {
        ConfigList<CameraGridItemConfig> cameras = new();
        foreach (var camera in CameraItems)
        {
            cameras.Add(new CameraGridItemConfig()
            {
                CameraId = camera.Camera?.CameraId ?? Guid.Empty,
                Column = camera.Column,
                Row = camera.Row,
                IsFullscreen = camera.IsFullscreen
            });
        }

        CameraSetConfig gridSet = new CameraSetConfig()
        {
            Id = Id,
            Name = Name,
            Cols = Columns,
            Rows = Rows,
            Layout = Layout.Id,
            Cameras = cameras
        };

        return gridSet;
    }

    /// <summary>
    /// Cameras are released one at a time in list order, awaiting each release; items without a
    /// camera are skipped.
    /// </summary>
    internal async Task Unload()
    {
        var camerasToRelease = CameraItems
            .Where(c => c.Camera != null)
            .ToList();

        foreach (var camera in camerasToRelease)
        {
            await _cameraRepository.ReleaseCamera(camera.Camera!.CameraId);
        }
    }

    /// <summary>
    /// The item at the cell is removed, and a new one is added only when the camera is not null, so
    /// clearing a cell leaves no item there. The old item's fullscreen flag carries over, and the
    /// new item goes to the end of the list, so list order need not follow grid position.
    /// </summary>
    internal void CameraUpdated(int column, int row, LiveCameraModel? cameraModel)
    {
        var gridItem = CameraItems.FirstOrDefault(c => c.Column == column && c.Row == row);
        if (gridItem != null)
        {
            CameraItems.Remove(gridItem);
        }

        if (cameraModel != null)
        {
            CameraItems.Add(new CameraGridItemModel(cameraModel, row, column, gridItem?.IsFullscreen ?? false));
        }
    }
}
