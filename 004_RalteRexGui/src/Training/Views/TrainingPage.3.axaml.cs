/*
 * Builds, in code, two row layouts for the training page: one for a dataset class and one for a
 * class mapping. Each method takes a service provider and returns a Grid whose cells bind by
 * property name to whatever item becomes the row's data context. The class row also wires its name
 * editor to handlers on the owning TrainingPage, which is found through the root object provider.
 * The mapping row needs no page.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace RalteRex.Gui.Training.Views;

public partial class TrainingPage : UserControl
{
    private partial class PageBuilder
    {
        /// <summary>
        /// The four columns are a 16-pixel index, a 20-pixel column for the 14-pixel colour swatch,
        /// a name editor that takes the leftover width, and the counts sized to their content.
        /// </summary>
        public static object BuildDatasetClassPanel(IServiceProvider serviceProvider)
        {
            // The page is resolved first so the name box handlers below can point at this page
            // instance's methods.
            var page = GetPage(serviceProvider);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,20,*,Auto")
            };

            var indexText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            indexText.Classes.Add("hint");
            indexText.Bind(TextBlock.TextProperty, new Binding("IndexText"));
            grid.Children.Add(indexText);

            var colorSwatch = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(colorSwatch, 1);
            colorSwatch.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
            grid.Children.Add(colorSwatch);

            var nameBox = new TextBox
            {
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(nameBox, 2);
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            // Registering for both Direct and Bubble lets the handler run for focus loss and key
            // presses raised on the box itself or bubbling up from its inner parts.
            nameBox.AddHandler(InputElement.LostFocusEvent, page.OnClassNameLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            nameBox.AddHandler(InputElement.KeyDownEvent, page.OnClassNameKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(nameBox);

            var countsText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countsText, 3);
            countsText.Classes.Add("hint");

            // Runs let one TextBlock show text such as "3 boxes / 2 img", with only the two
            // numbers bound and the labels fixed.
            var boxCountRun = new Run();
            boxCountRun.Bind(Run.TextProperty, new Binding("BoxCount"));
            countsText.Inlines.Add(boxCountRun);
            countsText.Inlines.Add(new Run { Text = " boxes / " });

            var imageCountRun = new Run();
            imageCountRun.Bind(Run.TextProperty, new Binding("ImageCount"));
            countsText.Inlines.Add(imageCountRun);
            countsText.Inlines.Add(new Run { Text = " img" });

            grid.Children.Add(countsText);

            return grid;
        }

        /// <summary>
        /// The source name and the combo split the leftover width equally, and the arrow column
        /// takes only its own width.
        /// </summary>
        public static object BuildClassMappingPanel(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 1, 0, 1),
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*")
            };

            // An ellipsis cuts long source names so they cannot crowd the combo out of its column.
            var sourceText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            sourceText.Bind(TextBlock.TextProperty, new Binding("SourceName"));
            grid.Children.Add(sourceText);

            var arrowText = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "→"
            };
            Grid.SetColumn(arrowText, 1);
            grid.Children.Add(arrowText);

            var targetCombo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(targetCombo, 2);
            targetCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TargetOptions"));
            targetCombo.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedTarget"));
            grid.Children.Add(targetCombo);

            return grid;
        }

        private static TrainingPage GetPage(IServiceProvider serviceProvider)
        {
            // If no IRootObjectProvider is supplied, rootProvider is null and the next line
            // throws. If the root is not a TrainingPage, the cast throws InvalidCastException.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            return (TrainingPage)rootProvider.RootObject;
        }
    }
}
