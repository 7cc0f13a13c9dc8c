/*
 * Carries the edited camera config back as the dialog's close result.
 */
using RalteRex.Gui.Configuration.Cameras;

namespace RalteRex.Gui.AddCamera.ViewModels;

public class EditCameraResult
{
    public required CameraConfig Config { get; init; }
}
