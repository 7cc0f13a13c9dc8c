/*
 * Builds, in code, the data template view for encoder view models: a bordered stack holding a
 * summary line, a warning line and an eight-row grid of labels and editors. BuildEncoderView lays
 * out the grid and calls three helpers. Each helper places one control in a given row and binds it
 * by property path to whatever DataContext the template receives. Optional rows give the label and
 * the editor the same visibility path, so both disappear together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalteRex.Gui.Controls;
using RalteRex.Gui.Media;
using RalteRex.Gui.Onvif.ViewModels;

namespace RalteRex.Gui.Onvif.Views
{
    public partial class OnvifSettingsPopupControl : FloatingPopupControl
    {
        /// <summary>
        /// Both the data item and the name scope arguments are ignored. Each build returns a fresh
        /// control tree whose bindings have no explicit source, so they resolve against the
        /// DataContext the template host assigns.
        /// </summary>
        private static readonly FuncDataTemplate<OnvifEncoderViewModel> EncoderTemplate =
            new FuncDataTemplate<OnvifEncoderViewModel>((_, _) => BuildEncoderView());

        private static Control BuildEncoderView()
        {
            var panel = new StackPanel { Spacing = 4 };

            var summary = new TextBlock();
            // Visibility and text come from separate properties, so the line is hidden whenever
            // HasSummary is false, whatever Summary holds.
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(summary);

            var warning = new TextBlock();
            warning.Classes.Add("warning");
            // The !! prefix negates twice, turning the count into a bool: 0 warnings hides the
            // line, and any positive count shows it.
            warning.Bind(Visual.IsVisibleProperty, new Binding("!!Warnings.Count"));
            warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
            panel.Children.Add(warning);

            // Column 0 is 110 wide for labels, and column 1 takes the remaining width. The eight
            // Auto rows match the row indices 0 to 7 used below, so a new row also needs a new
            // definition here.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                RowSpacing = 4
            };
            panel.Children.Add(grid);

            AddLabel(grid, 0, "Codec");
            AddComboBox(grid, 0, "Codecs", "SelectedCodec");

            AddLabel(grid, 1, "Resolution");
            AddComboBox(grid, 1, "Resolutions", "SelectedResolution");

            AddLabel(grid, 2, "Frame rate");
            AddComboBox(grid, 2, "FrameRates", "SelectedFrameRate");

            AddLabel(grid, 3, "Bitrate (kbps)");
            // Format "0" shows whole numbers, and the spin buttons step by 128, e.g. 1024 goes to
            // 1152.
            AddNumberWithHint(grid, 3, "0", 128m, "Bitrate", "BitrateHint");

            // This row uses a bare CheckBox instead of a helper, with the label and the box both
            // bound to SupportsConstantBitrate.
            AddLabel(grid, 4, "Constant bitrate", "SupportsConstantBitrate");
            var constantBitrate = new CheckBox();
            Grid.SetRow(constantBitrate, 4);
            Grid.SetColumn(constantBitrate, 1);
            constantBitrate.Bind(CheckBox.IsCheckedProperty, new Binding("IsConstantBitrate"));
            constantBitrate.Bind(Visual.IsVisibleProperty, new Binding("SupportsConstantBitrate"));
            grid.Children.Add(constantBitrate);

            AddLabel(grid, 5, "Keyframe every", "SupportsKeyframeInterval");
            AddNumberWithHint(grid, 5, "0", 5m, "KeyframeInterval", "KeyframeIntervalHint", "SupportsKeyframeInterval");

            AddLabel(grid, 6, "Quality");
            // Format "0.#" allows one optional decimal place, so 2.5 shows as 2.5 and 3 as 3,
            // stepping by 1.
            AddNumberWithHint(grid, 6, "0.#", 1m, "Quality", "QualityHint");

            AddLabel(grid, 7, "Profile", "SupportsProfile");
            AddComboBox(grid, 7, "Profiles", "SelectedProfile", "SupportsProfile");

            return new Border
            {
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(8),
                BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0x33FFFFFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = panel
            };
        }

        /// <summary>
        /// No column is set, so the label sits in column 0 by default. With visibleWhen given, its
        /// visibility follows that bool path; otherwise it is always shown.
        /// </summary>
        private static void AddLabel(Grid grid, int row, string text, string? visibleWhen = null)
        {
            var label = new TextBlock();
            Grid.SetRow(label, row);
            label.Classes.Add("label");
            if (visibleWhen != null)
                label.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            label.Text = text;
            grid.Children.Add(label);
        }

        /// <summary>
        /// Adds a stretched ComboBox in column 1 whose list comes from itemsPath and whose chosen
        /// item is bound to selectedPath. Visibility is bound only when visibleWhen is given.
        /// </summary>
        private static void AddComboBox(Grid grid, int row, string itemsPath, string selectedPath, string? visibleWhen = null)
        {
            var comboBox = new ComboBox();
            Grid.SetRow(comboBox, row);
            Grid.SetColumn(comboBox, 1);
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            if (visibleWhen != null)
                comboBox.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath));
            grid.Children.Add(comboBox);
        }

        /// <summary>
        /// Stacks a NumericUpDown over a hint line in column 1. Visibility is applied to the stack,
        /// so the value and the hint hide together. Format sets the display, and increment sets the
        /// spin step.
        /// </summary>
        private static void AddNumberWithHint(Grid grid, int row, string format, decimal increment, string valuePath, string hintPath, string? visibleWhen = null)
        {
            var stack = new StackPanel();
            Grid.SetRow(stack, row);
            Grid.SetColumn(stack, 1);
            if (visibleWhen != null)
                stack.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            stack.Spacing = 2;

            var number = new NumericUpDown
            {
                FormatString = format,
                Increment = increment
            };
            number.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
            stack.Children.Add(number);

            var hint = new TextBlock();
            hint.Classes.Add("hint");
            hint.Bind(TextBlock.TextProperty, new Binding(hintPath));
            stack.Children.Add(hint);

            grid.Children.Add(stack);
        }
    }
}
