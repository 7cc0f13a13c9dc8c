/*
 * Lets the user drag the edit toolbar around this control by its handle. A left-button press
 * records the pointer position and the transform's current offset, then captures the pointer. Each
 * move sets the offset to that start offset plus the pointer's travel, kept within the control's
 * bounds. Release ends the drag. The private fields carry this state between the three handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class DetectionAreaEditControl : UserControl
{
    /// <summary>
    /// Applied to editAreaControl, so dragging only changes its X and Y offsets.
    /// </summary>
    private readonly TranslateTransform _toolbarTransform = new();
    private bool _toolbarDragging;
    private Point _toolbarDragStartPointer;
    private double _toolbarStartX;
    private double _toolbarStartY;

    public DetectionAreaEditControl()
    {
        InitializeComponent();

        editAreaControl.RenderTransform = _toolbarTransform;

        toolbarDragHandle.PointerPressed += ToolbarDragHandle_PointerPressed;
        toolbarDragHandle.PointerMoved += ToolbarDragHandle_PointerMoved;
        toolbarDragHandle.PointerReleased += ToolbarDragHandle_PointerReleased;
    }

    private void ToolbarDragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Other buttons leave _toolbarDragging false, so later moves are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _toolbarDragging = true;
        _toolbarDragStartPointer = e.GetPosition(this);
        _toolbarStartX = _toolbarTransform.X;
        _toolbarStartY = _toolbarTransform.Y;

        // Capture keeps move and release events coming to the handle when the pointer leaves it.
        e.Pointer.Capture(toolbarDragHandle);
        e.Handled = true;
    }

    private void ToolbarDragHandle_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_toolbarDragging)
        {
            return;
        }

        var overlayPoint = e.GetPosition(this);

        // Travel is measured from the press point rather than per move, so small errors do not
        // build up.
        var deltaX = overlayPoint.X - _toolbarDragStartPointer.X;
        var deltaY = overlayPoint.Y - _toolbarDragStartPointer.Y;

        var toolbarWidth = editAreaControl.Bounds.Width;
        var toolbarHeight = editAreaControl.Bounds.Height;

        var newX = _toolbarStartX + deltaX;
        var newY = _toolbarStartY + deltaY;

        // Keep the dragged toolbar inside the video/editor overlay.
        newX = Math.Clamp(newX, -10, Math.Max(-10, Bounds.Width - toolbarWidth - 10));
        // With Bounds.Height 600 and toolbar height 100, Y ranges over -10..490. Math.Max keeps
        // the upper bound no lower than -10 when the toolbar is larger than the control, which
        // Math.Clamp would otherwise reject.
        newY = Math.Clamp(newY, -10, Math.Max(-10, Bounds.Height - toolbarHeight - 10));

        _toolbarTransform.X = newX;
        _toolbarTransform.Y = newY;

        e.Handled = true;
    }

    private void ToolbarDragHandle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_toolbarDragging)
        {
            return;
        }

        // Clearing the flag first makes any later move events no-ops.
        _toolbarDragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }
}
