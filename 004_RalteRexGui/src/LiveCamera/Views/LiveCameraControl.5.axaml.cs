/*
 * Builds, in code, the control trees for the templates of the live camera view: a progress
 * indicator, a scrolling log, a polygon editor, and three nested levels of statistics. A
 * statistics group shows its Name above an ItemsControl over Subgroups, a subgroup shows its Name
 * above an ItemsControl over Items, and an item shows a Name and Value pair. Each builder returns
 * a new, unattached control whose bindings resolve against whatever DataContext the hosting
 * template gives it. Theme brushes are looked up at build time, and a control keeps its default
 * foreground when the lookup fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Xaml.Interactivity;
using RalteRex.Gui.Behaviors;

namespace RalteRex.Gui.LiveCamera.Views
{
    public partial class LiveCameraControl : UserControl
    {
        /// <summary>
        /// Yields null when there is no current application, the key is not found, or the resource
        /// is not a brush, so every caller null-checks before assigning.
        /// </summary>
        private static IBrush? FindBrush(string key)
        {
            return Application.Current?.FindResource(key) as IBrush;
        }

        private static Control BuildProgressIndicatorTemplate()
        {
            var progressIndicator = new ProgressIndicatorControl();
            progressIndicator.Bind(ProgressIndicatorControl.TextProperty, new Binding("Text"));
            return progressIndicator;
        }

        private static Control BuildLogTemplate()
        {
            var scrollViewer = new ScrollViewer
            {
                Margin = new Thickness(10, 10, 10, 10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
            };

            var logText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };
            scrollViewer.Content = logText;

            var behavior = new LoggableTextBlockBehavior();
            // The TextBlock itself is the binding source, so the path reads the TextBlock's own
            // DataContext; OneWay keeps the behavior from writing back into the view model.
            behavior.Bind(LoggableTextBlockBehavior.LogSourceProperty,
                new Binding("DataContext.LogSource") { Source = logText, Mode = BindingMode.OneWay });
            // Registering through Interaction attaches the behavior to the TextBlock, which lets
            // it act on the text as log entries arrive.
            Interaction.GetBehaviors(logText).Add(behavior);

            return scrollViewer;
        }

        private static Control BuildPolygonEditTemplate()
        {
            var grid = new Grid();
            grid.Children.Add(new PolygonEditControl());
            return grid;
        }

        private static Control BuildStatisticsGroupTemplate()
        {
            var panel = new StackPanel();

            var header = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            // The brush is resolved once, when the template is built, so a later change to the
            // resource does not reach headers that already exist.
            var whiteBrush = FindBrush("WhiteBrush");
            if (whiteBrush != null)
                header.Foreground = whiteBrush;
            header.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(header);

            var subgroups = new ItemsControl
            {
                Padding = new Thickness(5, 0, 0, 3)
            };
            subgroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Subgroups"));
            panel.Children.Add(subgroups);

            return panel;
        }

        private static Control BuildStatisticsSubgroupTemplate()
        {
            var panel = new StackPanel();

            var header = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                Foreground = new ImmutableSolidColorBrush(0xFFFF4500u)
            };
            // Hides the header when Name is null or empty, so an unnamed subgroup adds no blank
            // line above its items.
            header.Bind(Visual.IsVisibleProperty, new Binding("Name") { Converter = StringConverters.IsNotNullOrEmpty });
            header.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(header);

            var items = new ItemsControl
            {
                Padding = new Thickness(10, 0, 0, 0)
            };
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            panel.Children.Add(items);

            return panel;
        }

        private static Control BuildStatisticsItemTemplate()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            // The fixed width of 180 keeps values lined up in one column across all item rows.
            var nameText = new TextBlock
            {
                Width = 180,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };
            var nameBrush = FindBrush("WhiteBrush");
            if (nameBrush != null)
                nameText.Foreground = nameBrush;
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(nameText);

            var valueText = new TextBlock
            {
                MaxWidth = 200,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };
            var valueBrush = FindBrush("WhiteBrush");
            if (valueBrush != null)
                valueText.Foreground = valueBrush;
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            // With MaxWidth 200, longer values are cut off with an ellipsis, and the tooltip bound
            // on the next line can show ToolTipText instead.
            valueText.TextTrimming = TextTrimming.CharacterEllipsis;
            valueText.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
            panel.Children.Add(valueText);

            return panel;
        }
    }
}
