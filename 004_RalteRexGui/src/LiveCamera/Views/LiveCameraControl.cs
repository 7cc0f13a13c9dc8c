/*
 * Builds in code a panel pinned to the top-left corner: a translucent black rounded backdrop
 * behind a two-column grid holding a list bound to "Groups" and a small close button bound to
 * "CloseCommand". Both bindings name only a path, so they resolve against whatever DataContext the
 * returned tree inherits once attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalteRex.Common.Controls;

namespace RalteRex.Gui.LiveCamera.Views
{
    public partial class LiveCameraControl
    {
        private partial class rc
        {
            public static object Build_16(System.IServiceProvider serviceProvider)
            {
                // The root grid has no row or column definitions, so the backdrop and the content
                // grid share one cell, and the backdrop stretches to the content's size.
                var root = new Grid
                {
                    Margin = new Thickness(20, 20, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

                var background = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = new ImmutableSolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
                    CornerRadius = new CornerRadius(3, 3, 3, 3),
                    Opacity = 0.65
                };
                root.Children.Add(background);

                var content = new Grid();
                root.Children.Add(content);
                // The Auto column sizes to the group list; the 18-pixel column fits the 18-pixel
                // close button exactly.
                content.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(18, GridUnitType.Pixel))
                };

                var groups = new ItemsControl
                {
                    Margin = new Thickness(6, 6, 6, 6)
                };
                content.Children.Add(groups);
                Grid.SetColumn(groups, 0);
                groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));

                var closeButton = new Button
                {
                    Width = 18,
                    Height = 18,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                content.Children.Add(closeButton);
                Grid.SetColumn(closeButton, 1);
                closeButton.Classes.Add("iconButton");
                closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));

                var closeIcon = new Icon
                {
                    FontSize = 16
                };
                closeButton.Content = closeIcon;
                // The colour is optional: without a running application, or if "Red" is missing or
                // not a brush, the icon keeps its default foreground.
                if (Application.Current != null
                    && Application.Current.TryFindResource("Red", out var red)
                    && red is IBrush redBrush)
                {
                    closeIcon.Foreground = redBrush;
                }
                closeIcon.Value = "fa-solid fa-xmark";

                // The caller receives the root grid.
                return root;
            }
        }
    }
}
