/*
 * Draws a bitmap scaled to fit and centred in the control, then overlays detection boxes whose
 * normalized coordinates are mapped onto the drawn image area and clipped to it. Each box can
 * carry a tag with its label and confidence. Each label gets a colour that stays the same for the
 * same text, and any change to the three styled properties triggers a redraw.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;

namespace RalteRex.Gui.Training.Views;

/// <summary>
/// Photo preview with detection boxes drawn on top (normalized 0..1 coordinates).
/// </summary>
public sealed class DetectionPreview : Control
{
    public static readonly StyledProperty<Bitmap?> SourceProperty =
        AvaloniaProperty.Register<DetectionPreview, Bitmap?>(nameof(Source));

    public static readonly StyledProperty<IReadOnlyList<ViewModels.PhotoDetection>?> DetectionsProperty =
        AvaloniaProperty.Register<DetectionPreview, IReadOnlyList<ViewModels.PhotoDetection>?>(nameof(Detections));

    public static readonly StyledProperty<bool> ShowLabelsProperty =
        AvaloniaProperty.Register<DetectionPreview, bool>(nameof(ShowLabels), true);

    static DetectionPreview()
    {
        // Without this registration, setting Source, Detections or ShowLabels would not repaint
        // the control.
        AffectsRender<DetectionPreview>(SourceProperty, DetectionsProperty, ShowLabelsProperty);
    }

    public Bitmap? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public IReadOnlyList<ViewModels.PhotoDetection>? Detections { get => GetValue(DetectionsProperty); set => SetValue(DetectionsProperty, value); }
    public bool ShowLabels { get => GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }

    public override void Render(DrawingContext context)
    {
        var bitmap = Source;
        // A zero-size bitmap would make the scale divide by zero, so nothing is drawn.
        if (bitmap is null || bitmap.Size.Width <= 0 || bitmap.Size.Height <= 0)
        {
            return;
        }

        var bounds = Bounds;
        // The image keeps its aspect ratio at the smaller axis ratio: bounds 400x300 with an
        // 800x400 bitmap gives min(0.5, 0.75) = 0.5, a 400x200 image and a top offset of 50.
        var scale = System.Math.Min(bounds.Width / bitmap.Size.Width, bounds.Height / bitmap.Size.Height);
        var drawSize = bitmap.Size * scale;
        var destination = new Rect((bounds.Width - drawSize.Width) / 2, (bounds.Height - drawSize.Height) / 2,
            drawSize.Width, drawSize.Height);
        context.DrawImage(bitmap, new Rect(bitmap.Size), destination);

        var detections = Detections;
        if (detections is null || detections.Count <= 0)
        {
            return;
        }

        // Boxes get a thicker stroke when label tags are drawn.
        var strokeWidth = ShowLabels ? 2.0 : 1.5;
        foreach (var detection in detections)
        {
            var color = ColorFor(detection.Label);
            // Clip to the image area: YOLO box edges can land past x=1.0; unclipped, the bleed
            // widens the view's logical extent and makes Image show a zoomed-out strip.
            var boxRect = new Rect(
                    destination.X + detection.Rect.X * destination.Width,
                    destination.Y + detection.Rect.Y * destination.Height,
                    detection.Rect.Width * destination.Width,
                    detection.Rect.Height * destination.Height)
                .Intersect(destination);
            // A box lying wholly outside the image intersects to an empty rect and is skipped.
            if (boxRect.Width <= 0 || boxRect.Height <= 0)
            {
                continue;
            }

            context.DrawRectangle(null, new Pen(new SolidColorBrush(color), strokeWidth), boxRect);

            if (!ShowLabels)
            {
                continue;
            }

            var text = new FormattedText(
                $"{detection.Label} {detection.Confidence:0.00}",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                12,
                Brushes.White);
            // The tag sits just above the box when it fits inside the image's top edge, otherwise
            // it moves inside the box at its top.
            var labelTop = boxRect.Y - text.Height - 2 >= destination.Y ? boxRect.Y - text.Height - 2 : boxRect.Y;
            var labelRect = new Rect(boxRect.X, labelTop, text.Width + 6, text.Height + 2);
            // The tag is 6 wider and 2 taller than the text, which is then inset by 3 and 1.
            context.DrawRectangle(new SolidColorBrush(color, 0.85), null, labelRect);
            context.DrawText(text, new Point(labelRect.X + 3, labelRect.Y + 1));
        }
    }

    private static Color ColorFor(string label)
    {
        // Stable per-label hue (string.GetHashCode isn't stable across runs).
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime, so the same label always yields
            // the same hash.
            uint hash = 2166136261;
            foreach (var c in label)
            {
                // The unchecked block lets this multiply wrap modulo 2^32 instead of throwing.
                hash = (hash ^ c) * 16777619;
            }

            // The hash modulo 360 picks the hue, with saturation and value fixed.
            return HsvColor.ToRgb(hash % 360, 0.85, 0.95);
        }
    }
}
