/*
 * Code-behind for a user control that loads its XAML layout and toggles video preview playback
 * when a video surface is tapped.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalteRex.Gui.LiveCamera.Views;

namespace RalteRex.Gui.ApplicationRoot.Pages.Controls;

public partial class CameraEventLogPage : UserControl
{
    public CameraEventLogPage()
    {
        InitializeComponent();
    }

    private void OnVideoSurfaceTapped(object? sender, TappedEventArgs e)
    {
        // A tap does nothing unless the tapped control's data context is a VideoPreviewViewModel.
        if (sender is Control { DataContext: RalteRex.Gui.LiveCamera.ViewModels.VideoPreviewViewModel vm })
            vm.TogglePlay();
    }
}
