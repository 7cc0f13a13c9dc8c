/*
 * Builds a text block that shows the data context's Name, cut short with an ellipsis when space is
 * narrow, and gives it a camera-name tooltip.
 */
namespace RalteRex.Gui.Onvif.Views;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

public partial class OnvifSettingsPopupControl : RalteRex.Gui.Controls.FloatingPopupControl
{
    private static TextBlock BuildEncoderNameTextBlock()
    {
        var textBlock = new TextBlock();

        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));

        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;

        // The tooltip binds CameraName on the same data context, so a value of Lobby shows as
        // "Camera name: Lobby".
        textBlock.Bind(ToolTip.TipProperty, new Binding("CameraName")
        {
            StringFormat = "Camera name: {0}",
        });

        return textBlock;
    }
}
