using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace RalteRex.Common.Controls;

/// <summary>
/// A Grid that places its children cell by cell in order: along a row first when Orientation is
/// Horizontal (the default), down a column first when Vertical. ColumnCount / RowCount add Auto
/// columns / rows when none are given; more rows (or columns) are added when the children need
/// them. A child's ColumnSpan (RowSpan when vertical) takes that many cells.
/// </summary>
public class AutoGrid : Grid
{
    public static readonly StyledProperty<int> ColumnCountProperty =
        AvaloniaProperty.Register<AutoGrid, int>(nameof(ColumnCount));

    public static readonly StyledProperty<int> RowCountProperty =
        AvaloniaProperty.Register<AutoGrid, int>(nameof(RowCount));

    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<AutoGrid, Orientation>(nameof(Orientation), Orientation.Horizontal);

    static AutoGrid()
    {
        AffectsMeasure<AutoGrid>(ColumnCountProperty, RowCountProperty, OrientationProperty);
    }

    public int ColumnCount
    {
        get => GetValue(ColumnCountProperty);
        set => SetValue(ColumnCountProperty, value);
    }

    public int RowCount
    {
        get => GetValue(RowCountProperty);
        set => SetValue(RowCountProperty, value);
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        PlaceChildren();
        return base.MeasureOverride(constraint);
    }

    private void PlaceChildren()
    {
        var horizontal = Orientation == Orientation.Horizontal;
        // The fixed axis: columns when filling rows first, rows when filling columns first.
        var across = horizontal
            ? Math.Max(1, ColumnDefinitions.Count > 0 ? ColumnDefinitions.Count : ColumnCount)
            : Math.Max(1, RowDefinitions.Count > 0 ? RowDefinitions.Count : RowCount);

        var cell = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;

            var span = Math.Clamp(horizontal ? GetColumnSpan(child) : GetRowSpan(child), 1, across);
            // A span that does not fit in the rest of the line starts on the next one.
            if (cell % across + span > across)
                cell += across - cell % across;

            var line = cell / across;
            var position = cell % across;
            SetIfChanged(child, horizontal ? RowProperty : ColumnProperty, line);
            SetIfChanged(child, horizontal ? ColumnProperty : RowProperty, position);
            cell += span;
        }

        var lines = (cell + across - 1) / across;
        if (horizontal)
        {
            while (ColumnDefinitions.Count < across)
                ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            while (RowDefinitions.Count < Math.Max(lines, RowCount))
                RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        else
        {
            while (RowDefinitions.Count < across)
                RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            while (ColumnDefinitions.Count < Math.Max(lines, ColumnCount))
                ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
    }

    private static void SetIfChanged(Control child, AttachedProperty<int> property, int value)
    {
        if (child.GetValue(property) != value)
            child.SetValue(property, value);
    }
}
