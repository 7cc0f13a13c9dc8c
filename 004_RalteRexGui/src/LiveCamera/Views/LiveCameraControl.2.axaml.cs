/*
 * Builds the camera control's visual tree in code and turns a left-button drag into a camera
 * drag-and-drop. OnPointerMoved reads the press state kept in _dragStartedPoint and _pressArgs,
 * and calls ClearDragGesture before starting the drag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using RalteRex.Gui.Actions.ViewModels;
using RalteRex.Gui.Actions.Views;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Onvif.ViewModels;
using RalteRex.Gui.Onvif.Views;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class LiveCameraControl : UserControl
{
    private void InitializeComponent()
    {
        DataTemplates.Add(new FuncDataTemplate<DetectionAreaEditViewModel>((_, _) => new DetectionAreaEditControl()));
        DataTemplates.Add(new FuncDataTemplate<SizeEditRectangleViewModel>((_, _) => new RectangleEditControl()));
        DataTemplates.Add(new FuncDataTemplate<PipelineChatViewModel>((_, _) => new PipelineChatControl()));
        DataTemplates.Add(new FuncDataTemplate<CameraActionItemViewModel>((_, _) => new CameraActionsPopupControl()));
        DataTemplates.Add(new FuncDataTemplate<DetectionBoxStyleViewModel>((_, _) => new DetectionBoxStylePopupControl()));
        DataTemplates.Add(new FuncDataTemplate<OnvifSettingsViewModel>((_, _) => new OnvifSettingsPopupControl()));

        mainGrid = new Grid { Name = "mainGrid" };
        mainGrid.Bind(
            Panel.BackgroundProperty,
            mainGrid.GetResourceObservable("SolidBackgroundFillColorTertiaryBrush"));
        DragDrop.SetAllowDrop(mainGrid, true);

        var cameraContent = new ContentControl();
        cameraContent[!ContentControl.ContentProperty] = new Binding("CameraContent");
        mainGrid.Children.Add(cameraContent);

        var progressContent = new ContentControl();
        progressContent[!ContentControl.ContentProperty] = new Binding("ProgressIndicator");
        mainGrid.Children.Add(progressContent);

        Content = mainGrid;

        var nameScope = new NameScope();
        nameScope.Register("mainGrid", mainGrid);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // A default (zero) point means no press is being tracked.
        if (_dragStartedPoint == new Point())
        {
            return;
        }

        if (e.Handled || IsEditOverlayOpen)
        {
            ClearDragGesture();
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ClearDragGesture();
            return;
        }

        var position = e.GetPosition(this);
        var dragDelta = new Point(
            Math.Abs(position.X - _dragStartedPoint.X),
            Math.Abs(position.Y - _dragStartedPoint.Y));
        // Example: a move of 3 by 4 pixels is ignored, while 6 pixels on either axis starts the
        // drag.
        if (dragDelta.X < 5 && dragDelta.Y < 5)
        {
            return;
        }

        // The press args are copied locally because the gesture is cleared before the awaited
        // drag.
        var pressArgs = _pressArgs;
        ClearDragGesture();

        if (pressArgs is not null)
        {
            try
            {
                var dataTransfer = new DataTransfer();
                dataTransfer.Add(DataTransferItem.Create(CameraDragFormat, this));
                await DragDrop.DoDragDropAsync(pressArgs, dataTransfer, DragDropEffects.Move);
            }
            catch
            {
                // ignored
            }
        }

        // This runs after the drag ends or throws, and also when no press args were stored.
        HandleClickInternal(e);
    }
}
