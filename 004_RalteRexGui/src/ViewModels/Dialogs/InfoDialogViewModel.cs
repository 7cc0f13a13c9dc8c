/*
 * Holds the title, message and single button caption of an informational dialog, each required at
 * creation.
 */
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ViewModels.Dialogs;

internal class InfoDialogViewModel : ViewModelBase {
    public required string Title { get; internal set; }
    public required string Message { get; internal set; }
    public required string OkButtonText { get; internal set; }
}
