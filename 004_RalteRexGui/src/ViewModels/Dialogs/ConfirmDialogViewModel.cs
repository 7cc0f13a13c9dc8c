/*
 * Holds the title, message and both button captions a confirmation dialog shows; all four are
 * required at creation.
 */
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ViewModels.Dialogs;

internal class ConfirmDialogViewModel : ViewModelBase {
    public required string Title { get; internal set; }
    public required string OkButtonText { get; internal set; }
    public required string Message { get; internal set; }
    public required string CancelButtonText { get; internal set; }
}
