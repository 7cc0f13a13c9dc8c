/*
 * Builds in code the visual tree for one camera panel: a clipped, transparent grid with a centered
 * placeholder for when no camera is chosen and a bottom strip holding a fullscreen toggle. No
 * element is given data directly; each gets its values through bindings resolved against the data
 * context the returned control inherits. That one tree therefore uses property names from both the
 * no-camera view model and the camera view model base. Two children are explicitly registered in a
 * name scope attached to the root grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using RalteRex.Common.Controls;
using RalteRex.Gui.Behaviors;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.LiveCamera.ViewModels;

namespace RalteRex.Gui.LiveCamera.Views
{
    public partial class LiveCameraControl : UserControl
    {
        /// <summary>
        /// Each call creates a new, independent tree with its own name scope and returns its root
        /// grid.
        /// </summary>
        private static Control BuildCameraPanel()
        {
            var nameScope = new NameScope();

            var mainGrid = new Grid
            {
                Name = "mainGrid",
                Background = Brushes.Transparent,
                ClipToBounds = true
            };
            // Attaching the scope to mainGrid makes it the root for name lookups, so both names
            // registered in it resolve within this tree.
            NameScope.SetNameScope(mainGrid, nameScope);
            nameScope.Register("mainGrid", mainGrid);

            var mouseOverBehavior = new LiveVideoMouseOverBehavior();
            // The binding is two-way, so the behavior's changes to panel visibility flow back into
            // IsPanelVisible, and changes from the view model reach the behavior.
            mouseOverBehavior.Bind(LiveVideoMouseOverBehavior.IsPanelVisibleProperty,
                new Binding(nameof(CameraViewModelBase.IsPanelVisible)) { Mode = BindingMode.TwoWay });
            Interaction.GetBehaviors(mainGrid).Add(mouseOverBehavior);

            // The grid gives its children no rows, so this placeholder and the bottom strip occupy
            // the same cell; their alignments keep them apart.
            var emptyPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10
            };
            mainGrid.Children.Add(emptyPanel);

            emptyPanel.Children.Add(new Icon
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 28,
                Opacity = 0.4,
                Value = "fa-video"
            });

            emptyPanel.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Text = "No camera selected"
            });

            var selectionPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // The camera picker and the add button appear together only while IsEditable is true.
            selectionPanel.Bind(Visual.IsVisibleProperty,
                new Binding(nameof(CameraNotSelectedViewModel.IsEditable)));
            emptyPanel.Children.Add(selectionPanel);

            var cameraComboBox = new ComboBox
            {
                MinWidth = 160,
                PlaceholderText = "Select camera...",
                ItemTemplate = new FuncDataTemplate<CameraConfig>((config, _) =>
                {
                    var text = new TextBlock();
                    text.Bind(TextBlock.TextProperty, new Binding(nameof(CameraConfig.Name)));
                    return text;
                })
            };
            // The combo box hides itself when HasCameras is false, leaving only the add button in
            // the row.
            cameraComboBox.Bind(Visual.IsVisibleProperty,
                new Binding(nameof(CameraNotSelectedViewModel.HasCameras)));
            cameraComboBox.Bind(ItemsControl.ItemsSourceProperty,
                new Binding(nameof(CameraNotSelectedViewModel.Cameras)));
            // Two-way, so choosing an entry writes SelectedCamera, and a value set in the view
            // model shows as the current selection.
            cameraComboBox.Bind(ComboBox.SelectedItemProperty,
                new Binding(nameof(CameraNotSelectedViewModel.SelectedCamera)) { Mode = BindingMode.TwoWay });
            selectionPanel.Children.Add(cameraComboBox);

            var addButton = new Button();
            addButton.Bind(Button.CommandProperty,
                new Binding(nameof(CameraNotSelectedViewModel.AddCameraCommand)));
            var addContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            addContent.Children.Add(new Icon
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Value = "fa-plus"
            });
            addContent.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Add new camera"
            });
            addButton.Content = addContent;
            selectionPanel.Children.Add(addButton);

            var bottomPanel = new Grid
            {
                Name = "bottomPanel",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            nameScope.Register("bottomPanel", bottomPanel);
            // The "over" class is present on the strip only while IsOverlayVisible is true, so
            // styles keyed on that class apply only then.
            bottomPanel.BindClass("over", new Binding(nameof(CameraViewModelBase.IsOverlayVisible)), null);
            mainGrid.Children.Add(bottomPanel);

            var fullscreenButton = new Button
            {
                Margin = new Thickness(0, 0, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            fullscreenButton.Classes.Add("iconButton");
            fullscreenButton.Bind(Button.CommandProperty,
                new Binding(nameof(CameraViewModelBase.ToggleFullscreenCommand)));
            ToolTip.SetTip(fullscreenButton, "Fullscreen");
            bottomPanel.Children.Add(fullscreenButton);

            var fullscreenContent = new Grid();
            var expandIcon = new Icon { Value = "fa-expand" };
            // The "!" prefix negates the bound boolean. Both icons overlap in one grid cell, so
            // exactly one shows: expand when not fullscreen, compress when fullscreen.
            expandIcon.Bind(Visual.IsVisibleProperty,
                new Binding("!" + nameof(CameraViewModelBase.IsFullscreen)));
            fullscreenContent.Children.Add(expandIcon);

            var compressIcon = new Icon { Value = "fa-compress" };
            compressIcon.Bind(Visual.IsVisibleProperty,
                new Binding(nameof(CameraViewModelBase.IsFullscreen)));
            fullscreenContent.Children.Add(compressIcon);
            fullscreenButton.Content = fullscreenContent;

            // The returned grid has no data context of its own; it depends on the one it inherits.
            return mainGrid;
        }
    }
}
