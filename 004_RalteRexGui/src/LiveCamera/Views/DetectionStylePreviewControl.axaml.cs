using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models.ObjectDetection;
using RectangleF = System.Drawing.RectangleF;

namespace RalteRex.Gui.LiveCamera.Views;

/// <summary>
/// A miniature of a live-camera surface drawn with the user's <see cref="DetectionBoxStyle"/>, so the
/// appearance settings give immediate feedback.
/// </summary>
/// <remarks>
/// The preview draws resting boxes only; no highlight is passed to the renderer.
/// </remarks>
public class DetectionStylePreviewControl : Control
{
    private static readonly IBrush Backdrop = new SolidColorBrush(Color.FromRgb(58, 63, 69));
    private static readonly IBrush Ground = new SolidColorBrush(Color.FromRgb(42, 46, 51));

    /// <summary>A small settled sample — one person, one car — so colour-by-class shows its spread.</summary>
    private static readonly IReadOnlyList<Prediction> Sample =
    [
        new Prediction { Rect = new RectangleF(0.06f, 0.22f, 0.34f, 0.62f), Label = "person", Confidence = 0.92, TrackId = 1 },
        new Prediction { Rect = new RectangleF(0.52f, 0.36f, 0.40f, 0.44f), Label = "car", Confidence = 0.78, TrackId = 2 },
    ];

    /// <summary>
    /// Nullable so the control can be placed before any settings are bound.
    /// </summary>
    public static readonly StyledProperty<DetectionBoxStyle?> BoxStyleProperty =
        AvaloniaProperty.Register<DetectionStylePreviewControl, DetectionBoxStyle?>(
            nameof(BoxStyle));

    // The preview owns its own renderer, so it never shares one with a live camera.
    private readonly DetectionRenderer _renderer = new();

    public DetectionBoxStyle? BoxStyle
    {
        get => GetValue(BoxStyleProperty);
        set => SetValue(BoxStyleProperty, value);
    }

    static DetectionStylePreviewControl()
    {
        // Changing BoxStyle invalidates the visual, so the preview redraws as soon as the setting
        // changes.
        AffectsRender<DetectionStylePreviewControl>(BoxStyleProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // A surface a camera would sit on: a sky above a ground plane, so thin outlines and dark
        // labels read against both rather than against whatever the theme happens to paint behind.
        context.FillRectangle(Backdrop, new Rect(0, 0, Bounds.Width, Bounds.Height));
        // The ground band covers the bottom 28% of the height, starting at 72%; on a
        // 200-pixel-high control it runs from y = 144 to 200.
        context.FillRectangle(Ground, new Rect(0, Bounds.Height * 0.72, Bounds.Width, Bounds.Height * 0.28));

        // A null style leaves the renderer with whatever style it last had, or its own initial
        // one, rather than clearing it.
        if (BoxStyle is { } style)
        {
            // The style is pushed on every render, so a change picked up through AffectsRender is
            // applied on the next frame.
            _renderer.BoxStyle = style;
        }
        _renderer.RenderDetections(context, Sample, new Rect(0, 0, Bounds.Width, Bounds.Height));
    }
}
