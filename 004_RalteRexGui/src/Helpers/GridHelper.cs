/*
 * Attached ColumnCount and RowCount properties that rebuild a Grid's column or row definitions as
 * that many equal star-sized tracks whenever the value changes. The static constructor subscribes
 * both change streams once, when the type is first used, and each handler ignores non-Grid targets
 * and negative counts.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace RalteRex.Gui.Helpers;
public static class GridHelper
{
    /// <summary>
    /// Defaults to -1, which the change handler treats as "leave the definitions alone"; 0 clears
    /// them all.
    /// </summary>
    public static readonly StyledProperty<int> ColumnCountProperty = 
        AvaloniaProperty.Register<Grid, int>("ColumnCount", -1);

    public static readonly StyledProperty<int> RowCountProperty = 
        AvaloniaProperty.Register<Grid, int>("RowCount", -1);

    static GridHelper()
    {
        ColumnCountProperty.Changed.Subscribe(e =>
            ColumnCountChanged(e.Sender, e));
        
        RowCountProperty.Changed.Subscribe(e =>
            RowCountChanged(e.Sender, e));
    }

    public static void ColumnCountChanged(AvaloniaObject obj, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.NewValue is not int columnCount)
            return;

        if (obj is not Grid grid || columnCount < 0)
            return;

        // Existing definitions are dropped first, so changing 3 to 2 yields exactly two columns of
        // half the width each, not five.
        grid.ColumnDefinitions.Clear();
        for (var i = 0; i < columnCount; i++)
        {
            var columnDefinition = new ColumnDefinition {Width = GridLength.Star};
            grid.ColumnDefinitions.Add(columnDefinition);
        }
    }

    public static int GetColumnCount(AvaloniaObject obj)
    {
        return obj.GetValue<int>(ColumnCountProperty);
    }

    public static int GetRowCount(AvaloniaObject obj)
    {
        return obj.GetValue<int>(RowCountProperty);
    }

    public static void RowCountChanged(AvaloniaObject obj, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.NewValue is not int rowCount)
            return;

        if (obj is not Grid grid || rowCount < 0)
            return;

        // Same rebuild as for columns: clear, then add rowCount rows of one star each.
        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            var rowDefinition = new RowDefinition {Height = GridLength.Star};
            grid.RowDefinitions.Add(rowDefinition);
        }
    }

    public static void SetColumnCount(AvaloniaObject obj, int value)
    {
        obj.SetValue(ColumnCountProperty, value);
    }

    public static void SetRowCount(AvaloniaObject obj, int value)
    {
        obj.SetValue(RowCountProperty, value);
    }
}
