/*
 * Draws a two-thumb range selector and turns pointer input into values. A press picks a thumb and
 * captures the pointer, moves carry that thumb through MoveThumb, and a release or loss of capture
 * ends the drag. ToX and FromX map between values and x positions inset by the thumb radius, so
 * drawing and hit testing use one scale. Values are written with SetCurrentValue, which changes
 * them without replacing a binding set on the property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace RalteRex.Common.Controls;

/// <summary>
/// A horizontal slider with two thumbs picking a range [LowerValue, UpperValue] inside
/// [Minimum, Maximum]. It draws itself (track, selected range, two round thumbs); a press moves
/// the nearer thumb and dragging carries it, never past the other thumb.
/// </summary>
public class RangeSlider : Control
{
    private const double ThumbRadius = 7;

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(Maximum), 1.0);

    public static readonly StyledProperty<double> LowerValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(LowerValue), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> UpperValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(UpperValue), 1.0, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Null while no drag runs, true while the upper thumb is carried and false for the lower one;
    /// OnPointerMoved acts only while it is non-null.
    /// </summary>
    private bool? _draggingUpper;

    static RangeSlider()
    {
        AffectsRender<RangeSlider>(MinimumProperty, MaximumProperty, LowerValueProperty, UpperValueProperty);
        FocusableProperty.OverrideDefaultValue<RangeSlider>(true);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double LowerValue
    {
        get => GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    public double UpperValue
    {
        get => GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    /// <summary>
    /// Asks for room for two thumbs across and one thumb high plus 4, which is 28 by 18 with a
    /// radius of 7.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(ThumbRadius * 4, ThumbRadius * 2 + 4);

    public override void Render(DrawingContext context)
    {
        var y = Bounds.Height / 2;
        var left = ThumbRadius;
        // The track ends are inset by the thumb radius so end thumbs stay whole; Math.Max keeps
        // right from falling before left on a control narrower than two radii.
        var right = Math.Max(left, Bounds.Width - ThumbRadius);
        var lowerX = ToX(LowerValue);
        var upperX = ToX(UpperValue);

        // A transparent fill makes the whole control take presses, not only the drawn parts.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)), 4), new Point(left, y), new Point(right, y));
        context.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0x3C, 0x7F, 0xB1)), 4), new Point(lowerX, y), new Point(upperX, y));
        var thumb = new SolidColorBrush(Colors.WhiteSmoke);
        var outline = new Pen(new SolidColorBrush(Color.FromRgb(0x3C, 0x7F, 0xB1)), 2);
        context.DrawEllipse(thumb, outline, new Point(lowerX, y), ThumbRadius, ThumbRadius);
        context.DrawEllipse(thumb, outline, new Point(upperX, y), ThumbRadius, ThumbRadius);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var x = e.GetPosition(this).X;
        // The nearer thumb is taken; when both sit on the same spot, the side of the press decides.
        var lowerDistance = Math.Abs(x - ToX(LowerValue));
        var upperDistance = Math.Abs(x - ToX(UpperValue));
        // Example: both thumbs at x 50 and a press at 60 give equal distances of 10, and x > 50,
        // so the upper thumb moves right; a press at 40 takes the lower one.
        _draggingUpper = upperDistance < lowerDistance || (upperDistance == lowerDistance && x > ToX(UpperValue));
        // Capture keeps move and release events coming after the pointer leaves the control; the
        // MoveThumb below jumps the thumb to the press point.
        e.Pointer.Capture(this);
        MoveThumb(x);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_draggingUpper != null)
            MoveThumb(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _draggingUpper = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Clearing the drag here means a move after a lost capture does not carry a thumb.
        _draggingUpper = null;
    }

    private void MoveThumb(double x)
    {
        var value = FromX(x);
        // Clamping against the other thumb keeps LowerValue at or below UpperValue; dragging past
        // it pins the thumb at the other's value.
        if (_draggingUpper == true)
            SetCurrentValue(UpperValueProperty, Math.Max(value, LowerValue));
        else
            SetCurrentValue(LowerValueProperty, Math.Min(value, UpperValue));
    }

    private double ToX(double value)
    {
        var range = Maximum - Minimum;
        // Values outside the range draw at the nearest end, and Maximum <= Minimum puts every
        // value at the left end. Example: range 0..10 and width 114 put value 5 at 7 + 0.5 * 100 =
        // 57.
        var fraction = range > 0 ? Math.Clamp((value - Minimum) / range, 0, 1) : 0;
        return ThumbRadius + fraction * Math.Max(0, Bounds.Width - 2 * ThumbRadius);
    }

    private double FromX(double x)
    {
        // Inverse of ToX: width 114 maps x 57 to (57 - 7) / 100 = 0.5, the middle of the range; x
        // beyond the track clamps to an end, and the floor of 1 avoids dividing by zero.
        var width = Math.Max(1, Bounds.Width - 2 * ThumbRadius);
        var fraction = Math.Clamp((x - ThumbRadius) / width, 0, 1);
        return Minimum + fraction * (Maximum - Minimum);
    }
}
