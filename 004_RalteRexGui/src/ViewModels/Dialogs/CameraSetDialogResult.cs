/*
 * Carries the name and grid layout chosen when the camera set dialog saves.
 */
using RalteRex.Gui.Configuration;

namespace RalteRex.Gui.ViewModels.Dialogs;

public record CameraSetDialogResult(string Name, GridLayout Layout);
