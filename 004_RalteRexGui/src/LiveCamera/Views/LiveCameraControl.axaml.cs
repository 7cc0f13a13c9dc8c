/*
 * Hosts one live camera view and wires its mouse, drag-drop and context-menu input to the
 * LiveCameraViewModel taken from DataContext, or to the CameraSelectedViewModel exposed as its
 * CurrentView. The context menu is built when the control is attached, which needs DataContext to
 * be set first. Opening the menu refreshes which items are enabled and marked, and detaching
 * removes the event handlers. Drops are read as a camera dragged from another view, then as URL
 * text. A left-button mouse press records a drag start point, which leaving, releasing or losing
 * capture clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Controls;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gui.Actions.ViewModels;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.LiveCamera.ViewModels;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class LiveCameraControl : UserControl
{
    /// <summary>
    /// Set in OnDataContextChanged and null when DataContext is not a LiveCameraViewModel, in which
    /// case every handler below does nothing.
    /// </summary>
    private LiveCameraViewModel? _viewModel;
    /// <summary>
    /// Index 0 is a "None" item with a null Tag, and the rest carry a CameraConfig in Tag, which
    /// CameraClick and UpdateSelectedCamera read back.
    /// </summary>
    private readonly List<MenuItem> _cameraMenuItems = [];
    /// <summary>
    /// Index 0 is a "None" item with a null Tag, and the rest carry a DetectionModel in Tag.
    /// </summary>
    private readonly List<MenuItem> _modelMenuItems = [];
    /// <summary>
    /// Menu items are kept in fields so OnDetachedFromVisualTree can unsubscribe them and
    /// MenuFlyoutOnOpening can enable or disable them.
    /// </summary>
    private MenuItem? _drawPolygon;
    private MenuItem? _editDetectionAreas;
    private MenuItem? _showGstreamerGraph;
    private MenuItem? _showCameraLog;
    private MenuItem? _copyCameraUrl;
    private MenuItem? _editCamera;
    private MenuItem? _playWithGstreamer;
    private MenuItem? _playWithFfplay;
    private MenuItem? _playWithMpv;
    private MenuFlyout? _menuFlyout;
    private MenuItem? _videoFit;
    private MenuItem? _cameraActions;
    /// <summary>
    /// Index 0 is "Default" with a null Tag, followed by one item per VideoFitMode with the mode as
    /// Tag; MenuFlyoutOnOpening relies on "Default" being first.
    /// </summary>
    private readonly List<MenuItem> _videoFitMenuItems = [];

    // View models of overlays drawn above the video.
    private static readonly Type[] OverlayViewModelTypes = new[]
    {
        typeof(CameraActionItemViewModel),
        typeof(PipelineChatViewModel),
        typeof(CameraStatisticsViewModel)
    };

    /// <summary>
    /// In-process payload whose value is the dragged control itself; OnDrop reads the view model
    /// from its DataContext.
    /// </summary>
    private static readonly DataFormat<LiveCameraControl> CameraDragFormat = DataFormat.CreateInProcessFormat<LiveCameraControl>("RalteRex/Cam");
    /// <summary>
    /// Press event and position of a possible drag; ClearDragGesture resets them to null and (0,0).
    /// </summary>
    private PointerPressedEventArgs? _pressArgs;
    private Point _dragStartedPoint = new(0, 0);

    public LiveCameraControl()
    {
        InitializeComponent();

        // The final true (handledEventsToo) lets drops already marked handled by child elements
        // still reach OnDrop.
        AddHandler(DragDrop.DropEvent, new Func<object?, DragEventArgs, Task>(OnDrop), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        // Without handledEventsToo, double-taps that a child marks handled never reach
        // OnVideoDoubleTapped.
        AddHandler(DoubleTappedEvent, OnVideoDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // Double-clicking the video toggles fullscreen, as a shortcut for the video maximise button.
    private void OnVideoDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Leave double-clicks alone while an edit overlay is open.
        if (IsEditOverlayOpen)
        {
            return;
        }

        // Ignore double-clicks on any overlay - they already handle clicks on their own
        // and should not toggle fullscreen as a side effect.
        if (OriginatesFromOverlay(e.Source))
        {
            return;
        }

        // CanExecute is checked first so a command that is currently disabled is not run.
        var command = _viewModel?.CurrentView?.ToggleFullscreenCommand;
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// True while the selected-camera view has a polygon, detection-area or size editor open; such
    /// editors take the pointer, so fullscreen toggling and drag presses are suppressed.
    /// </summary>
    private bool IsEditOverlayOpen => _viewModel?.CurrentView is CameraSelectedViewModel selected
        && (selected.PolygonEditViewModel != null || selected.DetectionAreaEditViewModel != null || selected.SizeEditViewModel != null);

    /// <summary>
    /// Walks up the visual parents from the event source, stopping at this control, and reports
    /// true when any element's DataContext is an instance of one of OverlayViewModelTypes; a source
    /// that is not a Visual yields false.
    /// </summary>
    private bool OriginatesFromOverlay(object? source)
    {
        for (var visual = source as Visual; visual != null && visual != this; visual = visual.GetVisualParent())
        {
            if (visual is StyledElement { DataContext: { } dataContext } && OverlayViewModelTypes.Any(t => t.IsInstanceOfType(dataContext)))
            {
                return true;
            }
        }
        return false;
    }

    private static string? GetUrlFromDrop(DragEventArgs args)
    {
        var text = args.DataTransfer?.TryGetText();
        if (text == null)
        {
            return null;
        }
        
        // Dropped text without an http(s) scheme gets "https://" added.
        if (!text.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase)
            && !text.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
        {
            return "https://" + text;
        }

        return text;
    }

    /// <summary>
    /// The camera payload is checked before URL text, so a drop carrying the camera format never
    /// falls through to URL handling, even when its value cannot be read.
    /// </summary>
    private async Task OnDrop(object? sender, DragEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        // Cameras dragged from another camera view arrive as an in-process camera payload.
        if (e.DataTransfer?.Contains(CameraDragFormat) == true)
        {
            // The property pattern also fails on a null value or a DataContext of another type,
            // and the drop is then ignored.
            if (e.DataTransfer.TryGetValue(CameraDragFormat) is { DataContext: LiveCameraViewModel dragged })
            {
                _viewModel.OnCameraDropped(dragged);
            }
            return;
        }

        var url = GetUrlFromDrop(e);
        if (url == null)
        {
            return;
        }
        await _viewModel.OnUrlDropped(url);
    }

    /// <summary>
    /// Only a left press of a mouse starts a drag; touch and pen presses are ignored.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Mouse
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press already handled by a child element must not begin a drag of the whole camera
        // view.
        if (e.Handled)
        {
            return;
        }

        if (IsEditOverlayOpen)
        {
            return;
        }

        // Position relative to this control, so a later move can measure the distance from the
        // start.
        _dragStartedPoint = e.GetPosition(this);
        _pressArgs = e;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        ClearDragGesture();
        base.OnPointerExited(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        ClearDragGesture();
        base.OnPointerReleased(e);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        ClearDragGesture();
        base.OnPointerCaptureLost(e);
    }

    /// <summary>
    /// (0,0) together with a null press is the "no gesture" state.
    /// </summary>
    private void ClearDragGesture()
    {
        _dragStartedPoint = new Point(0, 0);
        _pressArgs = null;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        _viewModel = DataContext as LiveCameraViewModel;
        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// Returns before building anything when no view model is set. The camera and model sections
    /// depend on the options flags, and the remaining sections are always added.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        var options = _viewModel.Options;
        var flyout = new MenuFlyout();
        if (options.ShowCameraChoiceContextMenu)
        {
            var cameras = New("Select camera", null, "fa-video");

            // The null Tag makes CameraClick pass a null camera id, which clears the selection.
            _cameraMenuItems.Add(New("None"));
            foreach (var camera in _viewModel.AvailableCameras)
            {
                _cameraMenuItems.Add(New(camera.Name, camera));
            }

            foreach (var item in _cameraMenuItems)
            {
                item.Click += CameraClick;
                cameras.Items.Add(item);
            }
            flyout.Items.Add(cameras);
            // Bolds the item of the camera currently shown.
            UpdateSelectedCamera(_viewModel.CameraModel?.CameraId);
            
            _editCamera = New("Edit camera", null, "fa-pen-to-square");
            _editCamera.Click += EditCameraClick;
            flyout.Items.Add(_editCamera);
        }

        if (options.ShowModelChoiceContextMenu)
        {
            var model = New("Select model", null, "fa-brain");

            _modelMenuItems.Add(New("None"));
            foreach (var m in _viewModel.AvailableDetectionModels)
            {
                _modelMenuItems.Add(New(m.Name, m));
            }

            foreach (var item in _modelMenuItems)
            {
                item.Click += ModelClick;
                model.Items.Add(item);
            }
            // Models are matched by name, so SelectedPreviewModelId has to hold a model Name.
            UpdateSelectedModel(_viewModel.SelectedPreviewModelId);
            
            flyout.Items.Add(model);
        }
        
        _cameraActions = New("Camera actions...", null, "fa-bolt");
        flyout.Items.Add(_cameraActions);
        _cameraActions.Click += CameraActionsClick;

        _videoFit = New("Video fit", null, "fa-maximize");
        // Emptied before refilling so the list holds exactly "Default" plus one item per enum
        // value.
        _videoFitMenuItems.Clear();
        _videoFitMenuItems.Add(New("Default"));
        foreach (var mode in Enum.GetValues<VideoFitMode>())
        {
            _videoFitMenuItems.Add(New(mode.ToString(), mode));
        }
        foreach (var item in _videoFitMenuItems)
        {
            // Radio items show a check mark; MenuFlyoutOnOpening sets which one is checked.
            item.ToggleType = MenuItemToggleType.Radio;
            item.Click += VideoFitClick;
            _videoFit.Items.Add(item);
        }
        flyout.Items.Add(_videoFit);

        _drawPolygon = New("Edit zones", null, "fa-draw-polygon");
        flyout.Items.Add(_drawPolygon);
        _drawPolygon.Click += DrawPolygonClick;

        _editDetectionAreas = New("Edit detection areas", null, "fa-crosshairs");
        ToolTip.SetTip(_editDetectionAreas, "Limit object detection to these areas - improves accuracy when the action only happens in part of the frame.");
        flyout.Items.Add(_editDetectionAreas);
        _editDetectionAreas.Click += EditDetectionAreasClick;

        var developer = New("Developer options", null, "fa-code");
        flyout.Items.Add(new Separator());
        flyout.Items.Add(developer);

        _showGstreamerGraph = New("Show GStreamer graph", null, "fa-diagram-project");
        developer.Items.Add(_showGstreamerGraph);
        _showGstreamerGraph.Click += ShowGstreamerGraphClick;

        _showCameraLog = New("Show logs", null, "fa-file-lines");
        developer.Items.Add(_showCameraLog);
        _showCameraLog.Click += ShowCameraLogClick;

        _copyCameraUrl = New("Copy camera URL", null, "fa-copy");
        developer.Items.Add(_copyCameraUrl);
        _copyCameraUrl.Click += CopyCameraUrlClick;

        var playWith = New("Play with", null, "fa-play");
        _playWithGstreamer = New("GStreamer");
        _playWithGstreamer.Click += PlayWithGstreamerClick;
        playWith.Items.Add(_playWithGstreamer);
        _playWithFfplay = New("FFmpeg");
        _playWithFfplay.Click += PlayWithFfplayClick;
        playWith.Items.Add(_playWithFfplay);
        _playWithMpv = New("mpv");
        _playWithMpv.Click += PlayWithMpvClick;
        playWith.Items.Add(_playWithMpv);
        developer.Items.Add(playWith);

        if (flyout.Items.Any())
        {
            // Stored so the Opening handler can be removed on detach.
            _menuFlyout = flyout;
            flyout.Opening += MenuFlyoutOnOpening;
            mainGrid.ContextFlyout = flyout;
        }
    }

    /// <summary>
    /// Runs on every opening because the current view and player availability can change between
    /// openings; with no selected-camera view, the view-dependent items are disabled.
    /// </summary>
    private void MenuFlyoutOnOpening(object? sender, EventArgs e)
    {
        var selectedView = _viewModel?.CurrentView as CameraSelectedViewModel;
        UpdateSelectedCamera(_viewModel?.CameraModel?.CameraId);
        if (_cameraActions != null)
        {
            _cameraActions.IsEnabled = selectedView != null;
        }
        if (_videoFit != null)
        {
            _videoFit.IsEnabled = selectedView != null;
            var selectedMode = selectedView?.VideoFitOverride;
            foreach (var item in _videoFitMenuItems)
            {
                // "Default" has a null Tag, so it matches a null override. For example, with no
                // override only "Default" is checked, and with an override of mode M only the item
                // tagged M is checked.
                item.IsChecked = (item.Tag as VideoFitMode?) == selectedMode;
            }
            if (selectedView != null && _videoFitMenuItems.Count > 0)
            {
                // Without an override the header shows the mode in effect, as in "Default (M)"
                // when VideoFitMode is M.
                _videoFitMenuItems[0].Header = selectedMode == null ? $"Default ({selectedView.VideoFitMode})" : "Default";
            }
        }
        if (_playWithGstreamer != null)
        {
            // The null-coalescing false also disables the item when no camera is selected.
            _playWithGstreamer.IsEnabled = selectedView?.IsGstreamerAvailable ?? false;
        }
        if (_playWithFfplay != null)
        {
            _playWithFfplay.IsEnabled = selectedView?.IsFfplayAvailable ?? false;
        }
        if (_playWithMpv != null)
        {
            _playWithMpv.IsEnabled = selectedView?.IsMpvAvailable ?? false;
        }
    }

    /// <summary>
    /// Only opens the popup: when it is already visible, the click does nothing instead of toggling
    /// it closed.
    /// </summary>
    private void CameraActionsClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.CurrentView is CameraSelectedViewModel { IsActionsPopupVisible: false } selected)
        {
            selected.ToggleActionsPopupCommand.Execute(null);
        }
    }

    /// <summary>
    /// The "Default" item's null Tag clears the override.
    /// </summary>
    private void VideoFitClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.CurrentView is CameraSelectedViewModel selected)
        {
            selected.SetVideoFitOverride((sender as MenuItem)?.Tag as VideoFitMode?);
        }
    }

    private void PlayWithGstreamerClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.CurrentView is CameraSelectedViewModel selected && selected.PlayWithGstreamerCommand.CanExecute(null))
        {
            selected.PlayWithGstreamerCommand.Execute(null);
        }
    }

    private void PlayWithFfplayClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.CurrentView is CameraSelectedViewModel selected && selected.PlayWithFfplayCommand.CanExecute(null))
        {
            selected.PlayWithFfplayCommand.Execute(null);
        }
    }

    private void PlayWithMpvClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel?.CurrentView is CameraSelectedViewModel selected && selected.PlayWithMpvCommand.CanExecute(null))
        {
            selected.PlayWithMpvCommand.Execute(null);
        }
    }

    /// <summary>
    /// Event handlers must return void, so this is async void and nothing awaits its completion.
    /// </summary>
    private async void EditCameraClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        await _viewModel.OnEditCamera();
    }

    private void DrawPolygonClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.OnDrawPolygon();
    }

    private void EditDetectionAreasClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.OnEditDetectionAreas();
    }

    private async void CopyCameraUrlClick(object? sender, RoutedEventArgs e)
    {
        // No URI, or an empty one, means nothing is copied; a missing clipboard also skips the
        // copy.
        var streamUri = _viewModel?.CameraModel?.StreamUri;
        if (string.IsNullOrEmpty(streamUri))
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(streamUri);
        }
    }

    private void ShowCameraLogClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.ShowCameraLog();
    }
    private void ShowGstreamerGraphClick(object? sender, RoutedEventArgs e)
    {
        // A delegate is passed rather than a graph, so the window can ask for the current graph
        // whenever it needs one; the title falls back to an empty string.
        var window = new PipelineGraphWindow(() => _viewModel?.GetPlaybackGraph(), _viewModel?.CameraName ?? string.Empty);
        // Owned by the host window when there is one, otherwise shown as a standalone window.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    /// <summary>
    /// Removes every handler added in OnAttachedToVisualTree; the items and lists themselves are
    /// kept.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        foreach (var item in _cameraMenuItems)
        {
            item.Click -= CameraClick;
        }

        foreach (var item in _modelMenuItems)
        {
            item.Click -= ModelClick;
        }

        foreach (var item in _videoFitMenuItems)
        {
            item.Click -= VideoFitClick;
        }

        if (_cameraActions != null)
        {
            _cameraActions.Click -= CameraActionsClick;
        }
        if (_drawPolygon != null)
        {
            _drawPolygon.Click -= DrawPolygonClick;
        }
        if (_editDetectionAreas != null)
        {
            _editDetectionAreas.Click -= EditDetectionAreasClick;
        }
        if (_showGstreamerGraph != null)
        {
            _showGstreamerGraph.Click -= ShowGstreamerGraphClick;
        }
        if (_copyCameraUrl != null)
        {
            _copyCameraUrl.Click -= CopyCameraUrlClick;
        }
        if (_editCamera != null)
        {
            _editCamera.Click -= EditCameraClick;
        }
        if (_playWithGstreamer != null)
        {
            _playWithGstreamer.Click -= PlayWithGstreamerClick;
        }
        if (_playWithFfplay != null)
        {
            _playWithFfplay.Click -= PlayWithFfplayClick;
        }
        if (_playWithMpv != null)
        {
            _playWithMpv.Click -= PlayWithMpvClick;
        }

        if (_menuFlyout != null)
        {
            _menuFlyout.Opening -= MenuFlyoutOnOpening;
        }
    }

    private void CameraClick(object? sender, RoutedEventArgs e)
    {
        // The "None" item has no CameraConfig, so a null id is sent.
        var cameraConfig = (sender as MenuItem)?.Tag as CameraConfig;
        _viewModel?.OnSelectedCameraChanged(cameraConfig?.Id);
        // Marks the choice at once rather than waiting for the next menu opening.
        UpdateSelectedCamera(cameraConfig?.Id);
    }

    private void ModelClick(object? sender, RoutedEventArgs e)
    {
        // A null model from "None" is passed on as is, and the highlight then falls to "None".
        var model = (sender as MenuItem)?.Tag as DetectionModel;
        _viewModel?.OnSelectedModelChanged(model);
        UpdateSelectedModel(model?.Name);
    }

    /// <summary>
    /// An item is bold when its camera id equals selected. "None" has a null Tag, so its id is null
    /// and it is bold exactly when selected is null.
    /// </summary>
    private void UpdateSelectedCamera(Guid? selected)
    {
        foreach (var item in _cameraMenuItems)
        {
            var isSelected = (item.Tag as CameraConfig)?.Id == selected;
            item.FontWeight = isSelected ? FontWeight.Bold : FontWeight.Normal;
        }
    }

    /// <summary>
    /// Same matching as UpdateSelectedCamera, but by model Name; with a null selection only "None"
    /// is bold.
    /// </summary>
    private void UpdateSelectedModel(string? selected)
    {
        foreach (var item in _modelMenuItems)
        {
            var isSelected = (item.Tag as DetectionModel)?.Name == selected;
            item.FontWeight = isSelected ? FontWeight.Bold : FontWeight.Normal;
        }
    }

    /// <summary>
    /// The icon string is set as the Value of an Icon control at font size 13; a null icon leaves
    /// the item without one.
    /// </summary>
    private MenuItem New(string header, object? tag = null, string? icon = null)
    {
        return new MenuItem
        {
            Header = header,
            Tag = tag,
            Icon = icon == null ? null : new Icon { Value = icon, FontSize = 13 }
        };
    }
    
}
