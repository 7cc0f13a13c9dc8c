/*
 * Gives this part of the camera dialog view typed access to its data context, treating whatever is
 * bound there as the dialog's presenter.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RalteRex.Gui.AddCamera.Models;
using RalteRex.Gui.AddCamera.Presenters;
using RalteRex.Gui.AddCamera.ViewModels.AuthSettings;
using RalteRex.Gui.AddCamera.ViewModels.FirmwareUpdate;
using RalteRex.Gui.AddCamera.ViewModels.OnvifSettings;
using RalteRex.Gui.AddCamera.ViewModels.ProfileSettings;
using RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Video;

namespace RalteRex.Gui.AddCamera.Views;

public partial class AddCameraDialogView : UserControl
{
    /// <summary>
    /// The cast throws if the data context holds another type, while a null data context returns
    /// null, since the null-forgiving operator only silences the compiler warning.
    /// </summary>
    private AddCameraDialogPresenter Presenter => (AddCameraDialogPresenter)DataContext!;
}
