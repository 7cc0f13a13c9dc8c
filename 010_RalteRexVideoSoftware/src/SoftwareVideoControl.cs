/*
 * Shows live camera video by drawing the latest RGBA frame onto a Skia canvas. The control
 * subscribes to a video branch requested from the camera model, and each incoming sample is copied
 * into one ExtractedFrameData buffer. The nested draw operation reads that buffer inside
 * TakeForReading when Avalonia renders. OnNewSample does not invalidate the control: attaching to
 * the visual tree registers it with VideoControlInvalidator, whose timer repaints it, and
 * detaching unregisters it and disposes the buffer. Extraction and draw times are passed to the
 * control source as stats.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using RalteRex.Common.Models;
using RalteRex.Gstreamer;
using SkiaSharp;

namespace RalteRex.Video.Software;

public class SoftwareVideoControl : Control, IVideoView
{
    private bool _isAttachedToVisualTree;
    /// <summary>
    /// Created once and handed to context.Custom on every Render, so one operation object serves
    /// all frames of this control.
    /// </summary>
    private readonly CustomDrawFrame _customDrawFrame;
    private ILiveCameraModel? _cameraModel;
    private readonly IVideoControlSource? _videoControlSource;
    private bool _firstFrameReceived;
    public event EventHandler<IVideoFrame>? FrameRendered;

    /// <summary>
    /// The single buffer shared by the sample callback, which writes it, and the draw operation,
    /// which reads it only inside TakeForReading.
    /// </summary>
    private ExtractedFrameData _frameData = new ExtractedFrameData();
    private IVideoBranch? _videoBranch;

    public SoftwareVideoControl(ILiveCameraModel cameraModel, IVideoControlSource? videoControlSource)
    {
        ClipToBounds = true;
        _customDrawFrame = new CustomDrawFrame(this);
        _cameraModel = cameraModel;
        _videoControlSource = videoControlSource;
        // An empty size and "RGBA" ask for an RGBA branch; if the branch already holds a sample,
        // it is extracted at once so the first render has a picture before any new frame arrives.
        _videoBranch = _cameraModel.RequestVideoBranch(System.Drawing.Size.Empty, "RGBA", false, null, "video-render", false);
        if (_videoBranch != null)
        {
            _videoBranch.FrameReceived += OnNewSample;
            var lastSample = _videoBranch.GetLastSample();
            if (lastSample != null)
            {
                lastSample.ExtractFrame(_frameData);
            }
        }
    }

    /// <summary>
    /// Returns early for the same model, so the handler is never subscribed twice. Otherwise it
    /// unsubscribes from the old branch before requesting a new one, so frames of the old camera
    /// stop writing into the buffer. The buffer is not cleared, so the previous frame stays drawn
    /// until the new branch delivers one.
    /// </summary>
    public void SetSource(ILiveCameraModel? source)
    {
        if (_cameraModel == source)
        {
            return;
        }

        if (_videoBranch != null)
        {
            _videoBranch.FrameReceived -= OnNewSample;
        }

        _cameraModel = source;
        _firstFrameReceived = false;
        _videoBranch = _cameraModel!.RequestVideoBranch(System.Drawing.Size.Empty, "RGBA", false, null, "video-render", false);
        if (_videoBranch != null)
        {
            _videoBranch.FrameReceived += OnNewSample;
        }
    }

    public ExtractedFrameData FrameData => _frameData;
    /// <summary>
    /// A missing control source counts as suppressed, so the invalidator treats such a control as
    /// having nothing to draw.
    /// </summary>
    public bool IsDrawingSuppressed => _videoControlSource?.IsDrawingSupressed ?? true;

    public bool IsAttachedToVisualTree => _isAttachedToVisualTree;

    private void OnNewSample(object? sender, GstNewSampleArgs args)
    {
        IVideoFrame sample = args.Sample;
        if (!_firstFrameReceived)
        {
            _firstFrameReceived = true;
        }

        // Frames are dropped without a source, while drawing is suppressed, or while detached,
        // because the buffer is disposed on detach.
        if (_videoControlSource == null || _videoControlSource.IsDrawingSupressed || !_isAttachedToVisualTree)
        {
            return;
        }

        var sw = Stopwatch.StartNew();

        // Only RGBA samples match the Rgba8888 layout the draw operation assumes; others are
        // skipped.
        if (sample.Format != "RGBA")
            return;

        var success = sample.ExtractFrame(_frameData);

        if (!success)
            return;

        sw.Stop();
        // The stat is reported and FrameRendered raised only after a successful extraction, so the
        // timing covers only the copy into the buffer.
        _videoControlSource?.ReportStat("frame_data_extract_time", sw.Elapsed);

        FrameRendered?.Invoke(this, sample);
    }

    public override void Render(DrawingContext context)
    {
        // The same guard as OnNewSample; otherwise only the custom operation is queued, and the
        // actual drawing happens later in CustomDrawFrame.Render.
        if (_videoControlSource == null || _videoControlSource.IsDrawingSupressed || !_isAttachedToVisualTree)
        {
            return;
        }

        context.Custom(_customDrawFrame);
    }

    private void ReportDrawTime(TimeSpan elapsed)
    {
        _videoControlSource?.ReportStat("draw_duration", elapsed);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = true;
        // Registering twice throws, so this relies on attach and detach alternating.
        VideoControlInvalidator.RegisterControl(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = false;
        _frameData.Dispose();
        VideoControlInvalidator.UnregisterControl(this);
    }

    /// <summary>
    /// Equals always returns false, so no two draw operations compare equal, and HitTest accepts
    /// every point.
    /// </summary>
    private sealed class CustomDrawFrame : ICustomDrawOperation
    {
        private readonly SoftwareVideoControl _videoControl;

        public CustomDrawFrame(SoftwareVideoControl videoControl)
        {
            _videoControl = videoControl;
        }

        private IImmutableGlyphRunReference? _noSkia;

        private IImmutableGlyphRunReference? CreateNoSkiaGlyph()
        {
            return null;
        }

        public Rect Bounds => _videoControl.Bounds;

        public bool HitTest(Point p) => true;

        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            if (!_videoControl.IsAttachedToVisualTree)
                return;

            var sw = Stopwatch.StartNew();

            var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            // Without the Skia lease feature the method returns before the frame is drawn, and no
            // draw time is reported.
            if (leaseFeature == null)
            {
                _noSkia ??= CreateNoSkiaGlyph();
                if (_noSkia != null)
                    context.DrawGlyphRun(Brushes.Black, _noSkia);
                return;
            }

            using (var lease = leaseFeature.Lease())
            {
                var canvas = lease.SkCanvas;
                // The target rectangle is the whole control, so the frame is stretched without
                // keeping its aspect ratio: a 640x480 frame in an 800x450 control scales by 1.25
                // horizontally and 0.9375 vertically.
                var rect = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);

                var frameData = _videoControl.FrameData;
                // Data, DataSize, Width and Height are all used inside this reading scope, so they
                // describe the same frame.
                using (frameData.TakeForReading())
                {
                    if (!frameData.IsEmpty)
                    {
                        // Rgba8888 takes four bytes per pixel, so a 1280x720 frame needs 3,686,400
                        // bytes.
                        using var data = SKData.Create(frameData.Data, (int)frameData.DataSize);
                        using var skImage = SKImage.FromPixels(
                            new SKImageInfo(frameData.Width, frameData.Height, SKColorType.Rgba8888), data);

                        // Linear filtering with linear mipmaps smooths the scaling to the control
                        // size.
                        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

                        canvas.DrawImage(skImage, rect, sampling);
                    }
                }
            }

            // The measured time covers the lease and the image wrapping as well as DrawImage.
            sw.Stop();
            _videoControl.ReportDrawTime(sw.Elapsed);
        }

        public void Dispose()
        {
            ((IDisposable?)_noSkia)?.Dispose();
        }
    }
}
