using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Windowing;
using RalteRex.Gui.AddCamera.ViewModels;

namespace RalteRex.Gui.AddCamera.Views;

public partial class CreateCameraManualDialog : AppWindow
{
    public CreateCameraManualDialog()
    {
        AvaloniaXamlLoader.Load(this);
        // Each change of the window bounds calls StartPlayer on the preview again; the null check
        // skips this while no preview is set.
        this.GetObservable(BoundsProperty).Subscribe(_ =>
        {
            if (_cameraPreview != null) _cameraPreview.StartPlayer();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the preview before the base close handling runs.
        if (_cameraPreview != null) _cameraPreview.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// Passes the press event to the current view's drag command, and does nothing when the
    /// DataContext is not an AddCameraManualViewModel.
    /// </summary>
    private void OnDetailsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as AddCameraManualViewModel)?.CurrentView.DragCommand.Execute(e);
    }
}
