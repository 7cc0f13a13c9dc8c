/*
 * View model for one tile in a camera grid, holding its current and default position, its spans,
 * its stacking order and an optional live camera. On construction and whenever either span
 * changes, it tells the camera the aspect ratio its tile would have if the whole grid were 16:9.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.LiveCamera.ViewModels;
using NLog;

namespace RalteRex.Gui.CameraSet;

public partial class CameraGridItemViewModel : ViewModelBase
{
    /// <summary>
    /// Aspect ratio assumed for the whole grid when working out a tile's share of it.
    /// </summary>
    private const double ReferenceGridAspectRatio = 16d / 9d;

    private readonly int _gridRows;
    private readonly int _gridColumns;

    public CameraGridItemViewModel(
        int gridRows,
        int gridColumns,
        int row,
        int column,
        int defaultRow,
        int defaultColumn,
        int rowSpan,
        int columnSpan,
        LiveCameraViewModel? liveCamera)
    {
        _gridRows = gridRows;
        _gridColumns = gridColumns;
        Row = row;
        Column = column;
        DefaultRow = defaultRow;
        DefaultColumn = defaultColumn;
        RowSpan = rowSpan;
        ColumnSpan = columnSpan;
        // The default spans are the spans passed to the constructor; later span changes leave the
        // defaults untouched.
        DefaultRowSpan = rowSpan;
        DefaultColumnSpan = columnSpan;
        LiveCamera = liveCamera;
        ZIndex = 0;

        // Runs after the spans and camera are assigned, because the ratio depends on both.
        UpdateReferenceTileAspectRatio();
        Initialize();
    }

    [ObservableProperty]
    private int _defaultColumn;

    [ObservableProperty]
    private int _defaultRow;

    [ObservableProperty]
    private int _defaultRowSpan;

    [ObservableProperty]
    private int _defaultColumnSpan;

    [ObservableProperty]
    private int _column;

    [ObservableProperty]
    private int _row;

    [ObservableProperty]
    private int _columnSpan;

    partial void OnColumnSpanChanged(int value) => UpdateReferenceTileAspectRatio();

    [ObservableProperty]
    private int _rowSpan;

    partial void OnRowSpanChanged(int value) => UpdateReferenceTileAspectRatio();

    [ObservableProperty]
    private int _zIndex;

    [ObservableProperty]
    private LiveCameraViewModel? _liveCamera;

    /// <summary>
    /// Scales the grid ratio by the tile's column fraction over its row fraction. With a 2-row,
    /// 3-column grid and a 1x1 tile the result is 16/9 × (1/3) ÷ (1/2) = 32/27, about 1.19. It does
    /// nothing if there is no camera or if either grid dimension is not positive.
    /// </summary>
    private void UpdateReferenceTileAspectRatio()
    {
        if (LiveCamera == null || _gridRows <= 0 || _gridColumns <= 0)
        {
            return;
        }

        LiveCamera.ReferenceTileAspectRatio =
            ReferenceGridAspectRatio * ((double)ColumnSpan / _gridColumns) / ((double)RowSpan / _gridRows);
    }
}
