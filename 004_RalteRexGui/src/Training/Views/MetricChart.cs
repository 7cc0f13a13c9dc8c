using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using RalteRex.Gui.Training.Runs;

namespace RalteRex.Gui.Training.Views;

/// <summary>
/// Mini curves drawn on the Train & Validate canvas: mAP50, mAP50:95 and the train loss
/// (scaled to the metric range), per epoch, of the run being watched.
/// </summary>
public partial class MetricChart : Avalonia.Controls.Control
{
    public static readonly StyledProperty<IEnumerable<TrainingEpochDto>?> HistoryProperty =
        AvaloniaProperty.Register<MetricChart, IEnumerable<TrainingEpochDto>?>(nameof(History));

    // Bumped by the host when a new point lands, i.e. exactly when the chart needs a redraw.
    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<MetricChart, int>(nameof(Version));

    // The run's epoch target: positions the curves on a fixed axis, so you can tell how far in a
    // run is instead of the curve sweeping edge to edge. 0 = unknown, fall back to max epoch seen.
    public static readonly StyledProperty<int> EpochsProperty =
        AvaloniaProperty.Register<MetricChart, int>(nameof(Epochs));

    private static readonly IBrush Map50Brush = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush MapBrush = new SolidColorBrush(Color.Parse("#42A5F5"));
    private static readonly IBrush LossBrush = new SolidColorBrush(Color.Parse("#FFA726"));
    private static readonly Typeface Face = new Typeface("Inter");

    // Last hovered mouse position; null when not hovering.
    private Point? _hover;

    public IEnumerable<TrainingEpochDto>? History
    {
        get => GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public int Version
    {
        get => GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    public int Epochs
    {
        get => GetValue(EpochsProperty);
        set => SetValue(EpochsProperty, value);
    }

    static MetricChart()
    {
        AffectsRender<MetricChart>(HistoryProperty, VersionProperty, EpochsProperty);
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Every pointer move forces a redraw so the hover readout follows the cursor.
        _hover = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)), bounds);
        const double left = 36, top = 10, right = 10, bottom = 22;
        var plot = bounds.Deflate(new Thickness(left, top, right, bottom));

        var grid = new Pen(new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)), 1);
        var dim = new SolidColorBrush(Color.FromArgb(170, 160, 160, 160));

        // 0..1 grid with the plain metric scale on the left (no axes, just faint lines).
        for (var g = 0; g <= 4; g++)
        {
            // g = 0 is the bottom line (value 0.00) and g = 4 is the top line (1.00).
            var y = plot.Bottom - plot.Height * g / 4.0;
            context.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
            Text(context, (g / 4.0).ToString("0.00"), new Point(2, y - 7), dim);
        }

        // Points are sorted by epoch so each series joins consecutive epochs, whatever order
        // History arrives in.
        var points = History?.OrderBy(h => h.Epoch).ToList() ?? [];
        // The axis end is the larger of the target and the last epoch seen, and never less than 1.
        // With target 0 and points up to epoch 7, the axis runs 1..7.
        var maxEpoch = Math.Max(Math.Max(Epochs, points.LastOrDefault()?.Epoch ?? 1), 1);
        // Epoch 1 sits at the left edge and maxEpoch at the right. With maxEpoch 11 and a 200 px
        // plot, epoch 6 lands 100 px in. The Max guard keeps maxEpoch 1 from dividing by zero, and
        // in that case everything sits at the left edge.
        double X(int epoch) => plot.Left + plot.Width * (epoch - 1) / Math.Max(1, maxEpoch - 1);

        // X axis: epoch 1 to the run's last epoch (fixed to its target when known), so the curves
        // sit at the position of their epoch instead of always spanning the full width.
        Text(context, "epoch 1", new Point(plot.Left, plot.Bottom + 4), dim);
        // The right-hand label is pulled 20 px left so its digits stay under the plot's end.
        Text(context, $"{maxEpoch}", new Point(plot.Right - 20, plot.Bottom + 4), dim);

        if (points.Count == 0)
        {
            Text(context, "Metrics appear after the first epoch", new Point(plot.Left + 10, plot.Top + 10), dim);
            return;
        }

        // Train loss is rescaled into the 0..1 metric range so both read on one plot.
        var lossMax = points.Select(p => p.TrainLoss ?? 0).DefaultIfEmpty(1).Max();

        // Clamped to the plot area: a value spiking past the scale must not paint the curve
        // outside the grid.
        void Series(Func<TrainingEpochDto, double?> value, IBrush brush, double scale, bool dashed)
        {
            var pen = new Pen(brush, 2) { DashStyle = dashed ? new DashStyle([4, 3], 0) : null };
            Point? previous = null;
            foreach (var p in points)
            {
                var v = value(p);
                if (v is null)
                {
                    // A missing value is skipped without resetting previous, so the line bridges
                    // the gap to the next known point.
                    continue;
                }

                // Values are divided by the scale and clamped into 0..1. A loss of 0.6 with
                // lossMax 1.2 plots at half height.
                var point = new Point(X(p.Epoch), plot.Bottom - plot.Height * Math.Clamp(v.Value / scale, 0, 1));
                if (previous is { } prev)
                {
                    context.DrawLine(pen, prev, point);
                }
                else
                {
                    // The first point gets a dot, so a series with a single epoch is still
                    // visible.
                    context.DrawEllipse(brush, null, point, 2, 2);
                }

                previous = point;
            }
        }

        // A scale of 1 is used when every loss is 0 or missing, to avoid dividing by zero.
        Series(p => p.TrainLoss, LossBrush, lossMax <= 0 ? 1 : lossMax, dashed: true);
        Series(p => p.Map, MapBrush, 1, dashed: false);
        Series(p => p.Map50, Map50Brush, 1, dashed: false);

        // A line at the hovered epoch with the values at it.
        DrawHover(context, plot, points, X, lossMax <= 0 ? 1 : lossMax);

        // Legend along the top.
        var lx = plot.Left + 8;
        foreach (var (label, brush) in new[] { ("mAP50", (IBrush)Map50Brush), ("mAP50:95", MapBrush), ("train loss (scaled)", LossBrush) })
        {
            context.FillRectangle(brush, new Rect(lx, plot.Top + 4, 10, 10));
            var w = Text(context, label, new Point(lx + 14, plot.Top + 1), dim);
            // Each legend entry advances by its text width plus 30 px, which leaves room for the
            // swatch and a gap.
            lx += w + 30;
        }
    }

    /// <summary>Draws the text at the given point and returns its width.</summary>
    private static double Text(DrawingContext context, string text, Point at, IBrush brush)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Face, 11, brush);
        context.DrawText(formatted, at);
        return formatted.Width;
    }
}
