/*
 * Builds one CameraGridItemViewModel per layout tile of a GridCameraSetModel, each wrapping a
 * LiveCameraViewModel, and reacts to events from those live views. Camera changes are passed to
 * the model through CameraUpdated. A drag and drop swaps two tiles in both the view models and the
 * model items. A fullscreen request stretches one tile over the whole grid, and turning it off
 * restores the tile from its saved defaults. OnDispose unhooks the handlers and disposes every
 * tile.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.ViewModels;

namespace RalteRex.Gui.CameraSet;

public partial class GridCameraSetViewModel : ViewModelBase
{
    private readonly GridCameraSetModel _model;
    private readonly LiveCameraViewModel.Factory _liveCameraViewModelFactory;

    public GridCameraSetViewModel(GridCameraSetModel model, LiveCameraViewModel.Factory liveCameraViewModelFactory)
    {
        _model = model;
        _liveCameraViewModelFactory = liveCameraViewModelFactory;
        // The model's layout, size and items are read once here, so layout changes made to the
        // model later are not reflected.
        CreateCamerasList();
    }

    public delegate GridCameraSetViewModel Factory(GridCameraSetModel model);

    [ObservableProperty]
    private int _rows;

    [ObservableProperty]
    private int _columns;

    public ObservableCollection<CameraGridItemViewModel> Cameras { get; set; } = new();

    /// <summary>
    /// Maps a tile to its model item so that fullscreen changes reach the model; a tile that had no
    /// item when it was created has no entry.
    /// </summary>
    private Dictionary<CameraGridItemViewModel, CameraGridItemModel> _cameraGridItemMap = new();

    private void CreateCamerasList()
    {
        Rows = _model.Rows;
        Columns = _model.Columns;

        // Create a ViewModel for each tile in the layout
        foreach (var tile in _model.Layout.Tiles)
        {
            var row = tile.Row;
            var col = tile.Column;

            var item = _model.CameraItems.FirstOrDefault(i => i.Row == row && i.Column == col);
            LiveCameraModel? camera = item?.Camera;

            // Every tile gets a live view, with a null camera when its cell is empty.
            LiveCameraViewModel liveCameraViewModel = _liveCameraViewModelFactory(camera, null);
            liveCameraViewModel.CameraChanged += OnCameraChanged;
            liveCameraViewModel.ToggleFullscreenRequested += OnFullscreenRequested;
            liveCameraViewModel.CameraDropped += OnCameraDropped;

            bool isFullscreen = item?.IsFullscreen ?? false;
            liveCameraViewModel.IsFullscreen = isFullscreen;

            var viewModel = new CameraGridItemViewModel(Rows, Columns, row, col, row, col, tile.RowSpan, tile.ColumnSpan, liveCameraViewModel);

            // A tile saved as fullscreen starts over the whole grid from the top-left cell and is
            // drawn above the others; in a 3 by 3 grid, for example, it gets row 0, column 0 and a
            // span of 3 by 3.
            if (isFullscreen)
            {
                viewModel.Row = 0;
                viewModel.Column = 0;
                viewModel.RowSpan = Rows;
                viewModel.ColumnSpan = Columns;
                viewModel.ZIndex = 1;
            }

            if (item != null)
            {
                _cameraGridItemMap[viewModel] = item;
            }

            Cameras.Add(viewModel);

            // Initialize runs after the handlers are hooked and the tile is in Cameras, so the
            // handlers can find the tile for any event it raises.
            liveCameraViewModel.Initialize();
        }
    }

    /// <summary>
    /// The two tiles trade positions while their current and default spans are exchanged, so the
    /// layout shape stays put and only the cameras move. For example, a 2x2 source at (0,0) dropped
    /// on a 1x1 target at (0,2) ends at (0,2) with a 1x1 span, and the target ends at (0,0) with a
    /// 2x2 span.
    /// </summary>
    private void OnCameraDropped(object? sender, CameraDroppedEventArgs e)
    {
        var sourceGridItemVm = Cameras.FirstOrDefault(gc => gc.LiveCamera == e.Source);
        var targetGridItemVm = Cameras.FirstOrDefault(gc => gc.LiveCamera == e.Target);

        if (sourceGridItemVm is null || targetGridItemVm is null)
        {
            return;
        }

        if (e.Source == e.Target)
        {
            return;
        }

        // Model items are looked up by the tiles' positions before these change, and either one is
        // null for a cell without an item.
        var sourceItem = _model.CameraItems.FirstOrDefault(i => i.Row == sourceGridItemVm.Row && i.Column == sourceGridItemVm.Column);
        var targetItem = _model.CameraItems.FirstOrDefault(i => i.Row == targetGridItemVm.Row && i.Column == targetGridItemVm.Column);

        // The source position is saved because it is overwritten before the target moves there.
        var row = sourceGridItemVm.Row;
        var col = sourceGridItemVm.Column;

        sourceItem?.UpdateLocation(targetGridItemVm.Row, targetGridItemVm.Column);
        sourceGridItemVm.Row = targetGridItemVm.Row;
        sourceGridItemVm.Column = targetGridItemVm.Column;

        targetItem?.UpdateLocation(row, col);
        targetGridItemVm.Row = row;
        targetGridItemVm.Column = col;

        (sourceGridItemVm.RowSpan, targetGridItemVm.RowSpan) = (targetGridItemVm.RowSpan, sourceGridItemVm.RowSpan);
        (sourceGridItemVm.ColumnSpan, targetGridItemVm.ColumnSpan) = (targetGridItemVm.ColumnSpan, sourceGridItemVm.ColumnSpan);
        (sourceGridItemVm.DefaultRowSpan, targetGridItemVm.DefaultRowSpan) = (targetGridItemVm.DefaultRowSpan, sourceGridItemVm.DefaultRowSpan);
        (sourceGridItemVm.DefaultColumnSpan, targetGridItemVm.DefaultColumnSpan) = (targetGridItemVm.DefaultColumnSpan, sourceGridItemVm.DefaultColumnSpan);
    }

    /// <summary>
    /// Turning fullscreen on saves the current cell in DefaultRow and DefaultColumn and spreads the
    /// tile over all Rows by Columns. Turning it off restores that cell and the default spans. The
    /// flag also goes to the mapped model item, so it is saved; a tile without a map entry keeps it
    /// only in the view.
    /// </summary>
    private void OnFullscreenRequested(object? sender, bool isFullscreen)
    {
        if (sender is not LiveCameraViewModel liveCameraViewModel)
        {
            return;
        }

        var gridItemVm = Cameras.FirstOrDefault(gc => gc.LiveCamera == liveCameraViewModel);
        if (gridItemVm is null)
        {
            return;
        }

        if (_cameraGridItemMap.TryGetValue(gridItemVm, out var gridItem) && gridItem is not null)
        {
            gridItem.IsFullscreen = isFullscreen;
        }

        liveCameraViewModel.IsFullscreen = isFullscreen;

        if (isFullscreen)
        {
            gridItemVm.DefaultColumn = gridItemVm.Column;
            gridItemVm.DefaultRow = gridItemVm.Row;
            gridItemVm.Column = 0;
            gridItemVm.Row = 0;
            gridItemVm.RowSpan = Rows;
            gridItemVm.ColumnSpan = Columns;
            gridItemVm.ZIndex = 1;
        }
        else
        {
            gridItemVm.Column = gridItemVm.DefaultColumn;
            gridItemVm.Row = gridItemVm.DefaultRow;
            gridItemVm.RowSpan = gridItemVm.DefaultRowSpan;
            gridItemVm.ColumnSpan = gridItemVm.DefaultColumnSpan;
            gridItemVm.ZIndex = 0;
        }
    }

    /// <summary>
    /// The tile's current cell is reported, so after a drop the change is recorded at the cell the
    /// tile now occupies.
    /// </summary>
    private void OnCameraChanged(object? sender, LiveCameraModel? cameraModel)
    {
        if (sender is not LiveCameraViewModel liveCameraViewModel)
        {
            return;
        }

        var gridItemVm = Cameras.FirstOrDefault(gc => gc.LiveCamera == liveCameraViewModel);
        if (gridItemVm is null)
        {
            return;
        }

        _model.CameraUpdated(gridItemVm.Column, gridItemVm.Row, cameraModel);
    }

    /// <summary>
    /// Unhooks the three handlers added in CreateCamerasList, then disposes each live view and tile
    /// before clearing the list; the model's cameras are not released here.
    /// </summary>
    public override void OnDispose()
    {
        foreach (var item in Cameras)
        {
            item.LiveCamera.ToggleFullscreenRequested -= OnFullscreenRequested;
            item.LiveCamera.CameraDropped -= OnCameraDropped;
            item.LiveCamera.CameraChanged -= OnCameraChanged;
            item.LiveCamera.Dispose();
            item.Dispose();
        }
        Cameras.Clear();
    }
}
