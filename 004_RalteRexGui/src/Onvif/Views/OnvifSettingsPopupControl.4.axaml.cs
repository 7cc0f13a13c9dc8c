/*
 * Builds the imaging settings panel for an OnvifImagingViewModel in code and exposes it as a data
 * template. The panel keeps no state of its own: every control binds by path string to the view
 * model that Avalonia sets as its data context. Rows for optional features hide themselves on the
 * view model's flags or when their range object is null. Small helpers make labels, sliders, value
 * texts, and choice or level rows, and BuildImagingPanel stacks them top to bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using RalteRex.Gui.Controls;
using RalteRex.Gui.Onvif.ViewModels;

namespace RalteRex.Gui.Onvif.Views;

public partial class OnvifSettingsPopupControl : FloatingPopupControl
{
    /// <summary>
    /// Both template arguments are ignored, so the panel never reads the item directly and relies
    /// on its DataContext for binding. With recycling off, a fresh panel is built for each item
    /// rather than reused.
    /// </summary>
    internal static IDataTemplate ImagingTemplate { get; } =
        new FuncDataTemplate<OnvifImagingViewModel>((_, _) => BuildImagingPanel(), supportsRecycling: false);

    private static Control BuildImagingPanel()
    {
        var panel = new StackPanel { Spacing = 4 };

        // The columns are a 110-pixel caption, a star-sized slider and a 36-pixel value. The
        // choice, level and gain rows reuse the 110 caption width so that every label lines up.
        var ranges = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,36"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 2
        };
        AddRangeRow(ranges, 0, "Brightness", "BrightnessRange", "Brightness");
        AddRangeRow(ranges, 1, "Contrast", "ContrastRange", "Contrast");
        AddRangeRow(ranges, 2, "Saturation", "SaturationRange", "Saturation");
        AddRangeRow(ranges, 3, "Sharpness", "SharpnessRange", "Sharpness");
        panel.Children.Add(ranges);

        var dayNight = BuildChoiceRow("Day / night", "IrCutFilterModes", "SelectedIrCutFilterMode");
        // The whole day/night row stays hidden unless HasIrCutFilter is true.
        dayNight.Bind(Visual.IsVisibleProperty, new Binding("HasIrCutFilter"));
        panel.Children.Add(dayNight);

        panel.Children.Add(BuildLevelRow(
            "WDR",
            "Wide dynamic range: detail in both bright and dark parts of a high-contrast scene",
            "HasWideDynamicRange",
            "WideDynamicRangeEnabled",
            "WideDynamicRangeLevelRange",
            "WideDynamicRangeLevel"));

        panel.Children.Add(BuildLevelRow(
            "Backlight comp.",
            "Backlight compensation: brighten a subject in front of a bright background",
            "HasBacklightCompensation",
            "BacklightCompensationEnabled",
            "BacklightCompensationLevelRange",
            "BacklightCompensationLevel"));

        // The shutter combo and its hint share one container, so both vanish together when
        // HasExposure is false.
        var shutter = new StackPanel { Spacing = 2 };
        shutter.Bind(Visual.IsVisibleProperty, new Binding("HasExposure"));
        shutter.Children.Add(BuildChoiceRow("Slowest shutter", "ShutterChoices", "SelectedShutter"));
        var shutterHint = new TextBlock();
        shutterHint.Classes.Add("hint");
        shutterHint.Bind(TextBlock.TextProperty, new Binding("ShutterHint"));
        shutter.Children.Add(shutterHint);
        panel.Children.Add(shutter);

        var gain = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*,36") };
        // Visibility is handled once on the grid, which is why the slider and value text below get
        // a null visibility path.
        gain.Bind(Visual.IsVisibleProperty, IsNotNull("GainRange"));
        var gainCaption = CreateLabel("Max gain");
        ToolTip.SetTip(gainCaption, "Highest amplification auto-exposure may use: more is brighter at night, and noisier");
        gain.Children.Add(gainCaption);
        var gainSlider = CreateRangeSlider("GainRange", "MaxGain", null);
        Grid.SetColumn(gainSlider, 1);
        gain.Children.Add(gainSlider);
        var gainValue = CreateValueText("MaxGain", null);
        Grid.SetColumn(gainValue, 2);
        gain.Children.Add(gainValue);
        panel.Children.Add(gain);

        var status = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6
        };
        status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));

        // The hint and error blocks show the same StatusText. "!HasError" negates the flag, so
        // exactly one block is visible and the styling follows the error state.
        var statusHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusHint.Classes.Add("hint");
        statusHint.Bind(Visual.IsVisibleProperty, new Binding("!HasError"));
        statusHint.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Children.Add(statusHint);

        var statusError = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusError.Classes.Add("error");
        statusError.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        statusError.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Children.Add(statusError);

        // The Revert button appears only while CanRevert is true and runs RevertCommand.
        var revert = new Button { Content = "Revert" };
        Grid.SetColumn(revert, 1);
        revert.Bind(Button.CommandProperty, new Binding("RevertCommand"));
        revert.Bind(Visual.IsVisibleProperty, new Binding("CanRevert"));
        ToolTip.SetTip(revert, "Back to the values from when this panel opened");
        status.Children.Add(revert);
        panel.Children.Add(status);

        return panel;
    }

    /// <summary>
    /// This returns a binding that yields true when the value at the path is non-null, which is
    /// used to hide controls whose range is missing.
    /// </summary>
    private static Binding IsNotNull(string path) =>
        new(path) { Converter = ObjectConverters.IsNotNull };

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("label");
        return label;
    }

    private static Slider CreateRangeSlider(string rangePath, string valuePath, string? visibilityPath)
    {
        var slider = new Slider();
        if (visibilityPath != null)
            slider.Bind(Visual.IsVisibleProperty, IsNotNull(visibilityPath));
        // Min and Max are read from the range object's members. While the range is null or
        // unresolved, the fallbacks give 0 to 100. Value is bound after both limits so that it is
        // checked against the view model's range rather than the default one.
        slider.Bind(RangeBase.MaximumProperty, new Binding(rangePath + ".Max") { FallbackValue = 100d });
        slider.Bind(RangeBase.MinimumProperty, new Binding(rangePath + ".Min") { FallbackValue = 0d });
        slider.Bind(RangeBase.ValueProperty, new Binding(valuePath));
        return slider;
    }

    private static TextBlock CreateValueText(string valuePath, string? visibilityPath)
    {
        var value = new TextBlock();
        value.Classes.Add("label");
        if (visibilityPath != null)
            value.Bind(Visual.IsVisibleProperty, IsNotNull(visibilityPath));
        // The format has no decimals, so 42.6 displays as "43".
        value.Bind(TextBlock.TextProperty, new Binding(valuePath) { StringFormat = "{0:0}" });
        return value;
    }

    /// <summary>
    /// The caption, slider and value share one row, and each hides when the range at rangePath is
    /// null. This lets a camera without, say, sharpness simply omit that row.
    /// </summary>
    private static void AddRangeRow(Grid grid, int row, string label, string rangePath, string valuePath)
    {
        var caption = CreateLabel(label);
        caption.Bind(Visual.IsVisibleProperty, IsNotNull(rangePath));
        Grid.SetRow(caption, row);
        grid.Children.Add(caption);

        var slider = CreateRangeSlider(rangePath, valuePath, rangePath);
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);

        var value = CreateValueText(valuePath, rangePath);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);
    }

    /// <summary>
    /// The combo fills the remaining width; its items come from itemsPath and the chosen entry is
    /// bound through selectedPath.
    /// </summary>
    private static Grid BuildChoiceRow(string label, string itemsPath, string selectedPath)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        grid.Children.Add(CreateLabel(label));

        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(combo, 1);
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        grid.Children.Add(combo);
        return grid;
    }

    /// <summary>
    /// The whole row is shown only while availablePath is true. If the range is null, the slider
    /// and value hide and only the caption and checkbox remain.
    /// </summary>
    private static Grid BuildLevelRow(string label, string tip, string availablePath, string enabledPath, string rangePath, string valuePath)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,Auto,*,36") };
        grid.Bind(Visual.IsVisibleProperty, new Binding(availablePath));

        var caption = CreateLabel(label);
        ToolTip.SetTip(caption, tip);
        grid.Children.Add(caption);

        var toggle = new CheckBox();
        Grid.SetColumn(toggle, 1);
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(enabledPath));
        grid.Children.Add(toggle);

        var slider = CreateRangeSlider(rangePath, valuePath, rangePath);
        Grid.SetColumn(slider, 2);
        // The slider's IsEnabled is bound to the same flag as the checkbox. Unticking it greys out
        // the slider, but the current level stays visible.
        slider.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        grid.Children.Add(slider);

        var value = CreateValueText(valuePath, rangePath);
        Grid.SetColumn(value, 3);
        grid.Children.Add(value);
        return grid;
    }
}
