/*
 * Contract that narrows an available size to the size a popup may take.
 */
using Avalonia;

namespace RalteRex.Common.Controls.DialogHost.Positioners;

public interface IDialogPopupPositionerConstrainable
{
    Size Constrain(Size availableSize);
}
