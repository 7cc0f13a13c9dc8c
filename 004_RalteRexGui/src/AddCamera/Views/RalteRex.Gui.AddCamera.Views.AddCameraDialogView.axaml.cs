/*
 * Builds in code the settings panel for a USB camera: it shows the device's name, its description
 * and whether it is connected, and it lets the user pick a capture mode. Build_5 stacks two
 * sub-panels, one for the device and one for the capture mode, inside a root StackPanel with 10
 * units of spacing, and returns that root. None of the bindings names a source, so each resolves
 * against the DataContext the returned control inherits, and nothing here sets that context.
 */
namespace RalteRex.Gui.AddCamera.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;
    
    
    /// <summary>
    /// AddCameraDialogView
    /// </summary>
    public partial class AddCameraDialogView : global::Avalonia.Controls.UserControl {
        
        private partial class TemplateBuilders {
            
            /// <summary>
            /// Builds the settings panel for a USB camera; its data context is a <see cref="UsbPlaybackSettingsViewModel"/>.
            /// </summary>
            public static object Build_5(IServiceProvider serviceProvider) {
                StackPanel root = new StackPanel() {
                    Spacing = 10
                };
                
                StackPanel devicePanel = new StackPanel();
                root.Children.Add(devicePanel);
                
                TextBlock deviceLabel = new TextBlock() {
                    Margin = new Thickness(0, 0, 0, 5),
                    FontWeight = FontWeight.SemiBold,
                    Text = "Device:"
                };
                devicePanel.Children.Add(deviceLabel);
                
                TextBlock deviceName = new TextBlock();
                // The name comes only from the DeviceName binding, so it refreshes when the data
                // context raises a change for that property.
                deviceName.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
                devicePanel.Children.Add(deviceName);
                
                TextBlock deviceDetails = new TextBlock() {
                    Margin = new Thickness(0, 2, 0, 0),
                    FontSize = 11,
                    Opacity = 0.7
                };
                deviceDetails.Bind(TextBlock.TextProperty, new Binding("DeviceDescription"));
                devicePanel.Children.Add(deviceDetails);
                
                TextBlock notConnectedWarning = new TextBlock() {
                    Margin = new Thickness(0, 4, 0, 0),
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4294901760),
                    Text = "This device is not connected right now."
                };
                // The leading "!" negates the bound value, so the warning is visible only while
                // IsDeviceConnected is false.
                notConnectedWarning.Bind(Visual.IsVisibleProperty, new Binding("!IsDeviceConnected"));
                devicePanel.Children.Add(notConnectedWarning);
                
                StackPanel capturePanel = new StackPanel();
                root.Children.Add(capturePanel);
                
                TextBlock captureModeLabel = new TextBlock() {
                    Margin = new Thickness(0, 0, 0, 5),
                    FontWeight = FontWeight.SemiBold,
                    Text = "Capture mode:"
                };
                capturePanel.Children.Add(captureModeLabel);
                
                ComboBox captureModes = new ComboBox() {
                    Width = 300,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // TwoWay writes the user's pick back to SelectedFormat, and it also moves the
                // shown selection when the view model changes SelectedFormat.
                captureModes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFormat") {
                    Mode = BindingMode.TwoWay
                });
                // The entries come from AvailableFormats. No item template is set here, so the
                // ComboBox's default display is used for each entry.
                captureModes.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableFormats"));
                capturePanel.Children.Add(captureModes);
                
                // MaxWidth 460 together with Wrap makes the long hint break over several lines
                // instead of stretching the dialog.
                TextBlock captureModeHint = new TextBlock() {
                    Margin = new Thickness(0, 6, 0, 0),
                    MaxWidth = 460,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 11,
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Only modes this camera reports are listed. Uncompressed modes are limited by USB" +
                        " bandwidth, so the highest resolution is usually an MJPEG or H.264 one."
                };
                capturePanel.Children.Add(captureModeHint);
                
                // The caller decides where this panel goes and which data context it receives.
                return root;
            }
        }
    }
}
