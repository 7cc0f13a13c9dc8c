/*
 * Mirrors the rename and delete commands and the delete-enabled flag from a
 * LiveCameraPageViewModel DataContext into this control's own direct properties, and lets the user
 * reorder tabs by pressing and dragging with the left mouse button. A press selects the tab and
 * captures the pointer on its ListBoxItem. Once a move passes a 4-pixel threshold, the item is
 * translated to follow the pointer and swapped with a neighbour in CameraSetTabs when its center
 * crosses that neighbour's center. Releasing calls CommitCameraSetOrder, while losing capture only
 * resets the visual state. The pointer handlers share the drag state kept in fields.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using RalteRex.Gui.CameraSet;
using RalteRex.Gui.ApplicationRoot.Pages;

namespace RalteRex.Gui.ApplicationRoot.Pages.Controls;

/// <summary>
/// Tab strip of camera sets. Binds to <see cref="LiveCameraPageViewModel.CameraSetTabs"/>,
/// <see cref="LiveCameraPageViewModel.SelectedCameraSetTab"/>, and
/// <see cref="LiveCameraPageViewModel.DeleteCameraSetCommand"/>.
/// </summary>
public partial class CameraSetTabStripView : UserControl
{
    /// <summary>
    /// Setters are private, so these values change only when OnDataContextChanged or
    /// OnViewModelPropertyChanged copies them from the view model.
    /// </summary>
    public static readonly DirectProperty<CameraSetTabStripView, ICommand> RenameCameraSetCommandProperty =
        AvaloniaProperty.RegisterDirect<CameraSetTabStripView, ICommand>(
            nameof(RenameCameraSetCommand), o => o.RenameCameraSetCommand);

    public static readonly DirectProperty<CameraSetTabStripView, ICommand> DeleteCameraSetCommandProperty =
        AvaloniaProperty.RegisterDirect<CameraSetTabStripView, ICommand>(
            nameof(DeleteCameraSetCommand), o => o.DeleteCameraSetCommand);

    public static readonly DirectProperty<CameraSetTabStripView, bool> CanDeleteCameraSetProperty =
        AvaloniaProperty.RegisterDirect<CameraSetTabStripView, bool>(
            nameof(CanDeleteCameraSet), o => o.CanDeleteCameraSet);

    private ICommand _renameCameraSetCommand;
    public ICommand RenameCameraSetCommand
    {
        get => _renameCameraSetCommand;
        private set => SetAndRaise(RenameCameraSetCommandProperty, ref _renameCameraSetCommand, value);
    }

    private ICommand _deleteCameraSetCommand;
    public ICommand DeleteCameraSetCommand
    {
        get => _deleteCameraSetCommand;
        private set => SetAndRaise(DeleteCameraSetCommandProperty, ref _deleteCameraSetCommand, value);
    }

    private bool _canDeleteCameraSet;
    public bool CanDeleteCameraSet
    {
        get => _canDeleteCameraSet;
        private set => SetAndRaise(CanDeleteCameraSetProperty, ref _canDeleteCameraSet, value);
    }

    /// <summary>
    /// Kept so the PropertyChanged handler can be detached from the previous view model when
    /// DataContext changes.
    /// </summary>
    private LiveCameraPageViewModel _observedViewModel;

    // Drag-to-reorder state (press-and-move, not AvaloniaListBox DragDrop framework)
    private ListBoxItem _draggedContainer;
    private CameraSetSummary _draggedSummary;
    /// <summary>
    /// Pointer X in TabsList coordinates at press time, compared against later moves for the
    /// 4-pixel drag threshold.
    /// </summary>
    private double _pointerDownXInList;
    /// <summary>
    /// Distance from the tab's left edge to the grip point, so the tab keeps the same spot under
    /// the pointer while it follows.
    /// </summary>
    private double _pointerDownOffsetFromContainerLeft;
    private bool _isDraggingTab;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detach first so a replaced view model no longer pushes CanDeleteCameraSet into this
        // control.
        if (_observedViewModel != null)
        {
            _observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _observedViewModel = DataContext as LiveCameraPageViewModel;

        if (_observedViewModel != null)
        {
            _observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // If DataContext is not a LiveCameraPageViewModel, both commands become null and
        // CanDeleteCameraSet becomes false.
        RenameCameraSetCommand = _observedViewModel?.RenameCameraSetCommand;
        DeleteCameraSetCommand = _observedViewModel?.DeleteCameraSetCommand;
        CanDeleteCameraSet = _observedViewModel?.CanDeleteCameraSet ?? false;
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only CanDeleteCameraSet is re-synced here; the command references are read again only
        // when DataContext changes.
        if (e.PropertyName == nameof(LiveCameraPageViewModel.CanDeleteCameraSet))
        {
            CanDeleteCameraSet = _observedViewModel?.CanDeleteCameraSet ?? false;
        }
    }

    public CameraSetTabStripView()
    {
        InitializeComponent();

        // Passing true for handledEventsToo means these handlers still run when the ListBox has
        // already handled the pointer event.
        TabsList.AddHandler(PointerPressedEvent, OnTabPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        TabsList.AddHandler(PointerMovedEvent, OnTabPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        TabsList.AddHandler(PointerReleasedEvent, OnTabPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        TabsList.AddHandler(PointerCaptureLostEvent, OnTabPointerCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    private void OnTabPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only left-button mouse presses can start a drag; touch and pen presses fall through to
        // normal ListBox behaviour.
        if (e.Pointer.Type != PointerType.Mouse || !e.GetCurrentPoint(TabsList).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Don't hijack the label rename-DoubleTapped or a rename/delete Button's click.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        var container = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        if (container?.DataContext is not CameraSetSummary summary)
        {
            return;
        }

        _draggedContainer = container;
        _draggedSummary = summary;
        _pointerDownXInList = e.GetPosition(TabsList).X;
        _pointerDownOffsetFromContainerLeft = e.GetPosition(container).X;
        _isDraggingTab = false;

        // The pressed tab is selected at once, whether or not a drag follows.
        if (DataContext is LiveCameraPageViewModel vm)
        {
            vm.SelectedCameraSetTab = summary;
        }

        // Capturing on the item keeps move and release events arriving after the pointer leaves
        // it.
        e.Pointer.Capture(container);
    }

    private void OnTabPointerMoved(object sender, PointerEventArgs e)
    {
        if (_draggedContainer is null || _draggedSummary is null || DataContext is not LiveCameraPageViewModel vm)
        {
            return;
        }

        var p = e.GetPosition(TabsList);

        if (!_isDraggingTab)
        {
            // Example: a press at X=100 ignores a move to 103, while a move to 104 starts the
            // drag.
            if (Math.Abs(p.X - _pointerDownXInList) < 4)
            {
                return;
            }

            _isDraggingTab = true;
            // Raised so the translated tab draws above its neighbours.
            _draggedContainer.ZIndex = 10;
        }

        double naturalLeft = _draggedContainer.Bounds.X;
        double followLeft = p.X - _pointerDownOffsetFromContainerLeft;
        // Example: natural left 80, grip offset 20, pointer at 150 gives followLeft 130 and a
        // translation of 50.
        _draggedContainer.RenderTransform = new TranslateTransform(followLeft - naturalLeft, 0);

        var tabs = vm.CameraSetTabs;
        int current = tabs.IndexOf(_draggedSummary);
        if (current < 0)
        {
            return;
        }

        double draggedCenter = followLeft + _draggedContainer.Bounds.Width / 2;

        // Swap with an adjacent tab once the dragged tab's center crosses that neighbour's center.
        if (current < tabs.Count - 1)
        {
            var next = TabsList.ContainerFromIndex(current + 1);
            if (next is not null && draggedCenter > next.Bounds.X + next.Bounds.Width / 2)
            {
                // After a swap the item's layout slot changes, so the next move recomputes the
                // translation from its new Bounds; returning allows only one swap per move event.
                tabs.Move(current, current + 1);
                return;
            }
        }

        if (current > 0)
        {
            var prev = TabsList.ContainerFromIndex(current - 1);
            if (prev is not null && draggedCenter < prev.Bounds.X + prev.Bounds.Width / 2)
            {
                tabs.Move(current, current - 1);
            }
        }
    }

    private void OnTabPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // A click with no movement past the threshold only selected the tab and commits nothing.
        EndDrag(commit: true);
    }

    private void OnTabPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
    {
        // Capture loss resets visuals without calling CommitCameraSetOrder.
        EndDrag(commit: false);
    }

    private void EndDrag(bool commit)
    {
        if (_draggedContainer is null)
        {
            return;
        }

        // Clearing the transform and z-index returns the item to its layout slot at normal
        // stacking.
        _draggedContainer.RenderTransform = null;
        _draggedContainer.ZIndex = 0;

        if (commit && _isDraggingTab)
        {
            if (DataContext is LiveCameraPageViewModel vm)
            {
                vm.CommitCameraSetOrder();
            }
        }

        _draggedContainer = null;
        _draggedSummary = null;
        _isDraggingTab = false;
    }
}
