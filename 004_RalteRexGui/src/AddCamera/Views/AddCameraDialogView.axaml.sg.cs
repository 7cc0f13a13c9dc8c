/*
 * Builds the visual for one camera entry in code: a semibold heading line over a smaller, dimmed
 * address line. Each call returns a new StackPanel whose bindings resolve against the DataContext
 * it inherits, so the ONVIF layout expects an OnvifDeviceViewModel and the USB layout a
 * UsbCameraDeviceViewModel.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using RalteRex.Gui.AddCamera.ViewModels;

namespace RalteRex.Gui.AddCamera.Views
{
    public partial class AddCameraDialogView : UserControl
    {
        private static StackPanel BuildOnvifDeviceItem()
        {
            var panel = new StackPanel();

            var endPointText = new TextBlock();
            panel.Children.Add(endPointText);
            // nameof keeps the binding path in step with property renames, but the path is still
            // resolved at runtime.
            endPointText.Bind(TextBlock.TextProperty, new Binding(nameof(OnvifDeviceViewModel.EndPoint)));
            endPointText.FontWeight = FontWeight.SemiBold;

            var uriText = new TextBlock();
            panel.Children.Add(uriText);
            uriText.Bind(TextBlock.TextProperty, new Binding(nameof(OnvifDeviceViewModel.Uri)));
            uriText.Opacity = 0.7;
            uriText.FontSize = 12;

            return panel;
        }

        private static StackPanel BuildUsbCameraDeviceItem()
        {
            var panel = new StackPanel();

            var nameText = new TextBlock();
            panel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding(nameof(UsbCameraDeviceViewModel.FriendlyName)));
            nameText.FontWeight = FontWeight.SemiBold;

            var uriText = new TextBlock();
            panel.Children.Add(uriText);
            // The 0.7 opacity and size 12 match the ONVIF address line, so change both together.
            uriText.Bind(TextBlock.TextProperty, new Binding(nameof(UsbCameraDeviceViewModel.Uri)));
            uriText.Opacity = 0.7;
            uriText.FontSize = 12;

            return panel;
        }
    }
}
