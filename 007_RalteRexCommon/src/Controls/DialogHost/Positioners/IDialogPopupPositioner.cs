/*
 * Contract that turns an anchor size and a popup size into a placement rectangle.
 */
using Avalonia;

namespace RalteRex.Common.Controls.DialogHost.Positioners;

public interface IDialogPopupPositioner
{
    Rect Update(Size anchorRectangle, Size size);
}
