/*
 * Runs a live red GStreamer test pattern through the software video path from start to finish. A
 * playback starts the stream, and the provider's view requests a branch through a playback-backed
 * camera model. A small Avalonia window shows that view. The test waits for the tee, then for the
 * first rendered frame, then polls captures until the centre pixel reads red or the patience runs
 * out. Two nested classes supply the camera model and a tile source that is always shown.
 */
using System.Drawing;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Video.Software;
using static RalteRex.Tests.Gstreamer.GstTestHost;

namespace RalteRex.Tests.Video;

[Collection("Gstreamer")]
public class SoftwareVideoControlTests
{
    [AvaloniaFact]
    public async Task Draws_the_rgba_frames_of_a_camera_branch_through_skia()
    {
        EnsureStarted();
        var events = new GstStreamEventSource();
        // TrySetResult tolerates the event firing more than once. RunContinuationsAsynchronously
        // keeps the test from resuming inline on whichever thread raises it.
        var teeCreated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        events.OnVideoTeeCreated += (_, _) => teeCreated.TrySetResult();
        var provider = new SoftwareVideoViewProvider();
        // testbin:// is GStreamer's videotestsrc behind a URI, played like any other camera stream.
        var parameters = new CameraParameters { Name = "red", Path = "testbin://video,pattern=red,is-live=true" };
        await using var playback = new GstM3uPlayback(new SoftwareBackend(), parameters, events, provider);
        await playback.Start();
        // The view is created only after the tee event, so its branch request comes after the tee
        // exists.
        await teeCreated.Task.WaitAsync(Patience);

        // The cast throws InvalidCastException if the provider returns any other control type.
        var view = (SoftwareVideoControl)provider.CreateVideoView(new PlaybackCamera(playback), new ShownSource());
        var frameStored = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        view.FrameRendered += (_, _) => frameStored.TrySetResult();
        var window = new Window { Width = 80, Height = 60, Content = view };
        window.Show();
        // Waiting for the first frame here keeps the polling deadline below from being spent
        // before any frame exists.
        await frameStored.Task.WaitAsync(Patience);

        // The 30 Hz invalidator repaints the tile; each capture renders whatever it has invalidated.
        var deadline = DateTime.UtcNow + Patience;
        (byte R, byte G, byte B) pixel;
        // The loop samples at least once, 50 ms apart, and stops at the first red pixel or the
        // deadline. The last sample is asserted, so it appears in the failure message.
        do
        {
            await Task.Delay(50);
            pixel = CentrePixel(window);
        } while (!IsRed(pixel) && DateTime.UtcNow < deadline);
        window.Close();

        Assert.True(IsRed(pixel), $"centre pixel {pixel}");
    }

    /// <summary>
    /// Loose thresholds allow for colour conversion: (254, 3, 1) passes, while (180, 20, 20) fails.
    /// </summary>
    private static bool IsRed((byte R, byte G, byte B) pixel) => pixel is { R: > 200, G: < 50, B: < 50 };

    private static unsafe (byte R, byte G, byte B) CentrePixel(Window window)
    {
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // Rows can be padded, so the row offset uses RowBytes and not width times 4. For an 80x60
        // capture the offset is 30 * RowBytes + 40 * 4.
        var p = (byte*)buffer.Address + buffer.Size.Height / 2 * buffer.RowBytes + buffer.Size.Width / 2 * 4;
        // Bgra8888 stores blue first, so its bytes are reversed; any other format is read in R, G,
        // B order.
        return buffer.Format == PixelFormat.Bgra8888 ? (p[2], p[1], p[0]) : (p[0], p[1], p[2]);
    }

    /// <summary>The camera as the GUI's model joins it: its branches come from the playback.</summary>
    private sealed class PlaybackCamera(GstPlaybackBase playback) : ILiveCameraModel
    {
        public Guid CameraId { get; } = Guid.NewGuid();
        public string CameraName => "red";
        public bool IsRecording { get; set; }
        public bool IsSignalLost { get; set; }
        public string SignalLostReason => "";
        public IReadOnlyList<CameraZone> Zones => [];
        public IReadOnlyList<CameraRect> DetectionAreas => [];

        /// <summary>
        /// The exclusive flag is not passed on, and a null branch from the playback is let through
        /// as non-null.
        /// </summary>
        public IVideoBranch RequestVideoBranch(Size size, string format, bool isFlipped = false, string? memoryType = null,
            string purpose = "video", bool exclusive = false) =>
            playback.RequestVideoBranch(size, format, isFlipped, memoryType, purpose)!;
    }

    /// <summary>A tile that is on screen and not suppressed.</summary>
    private sealed class ShownSource : IVideoControlSource
    {
        public string CameraName => "red";
        public string StreamUri => "";
        /// <summary>
        /// False so the control actually draws; the overlay event ignores handlers because nothing
        /// here ever changes.
        /// </summary>
        public bool IsDrawingSupressed => false;
        public bool AreZonesEdited => false;
        public bool AreDetectionAreasEdited => false;
        public void ReportStat(string statKey, TimeSpan timeSpan) { }
        public IReadOnlyList<IDetectionLayer> DetectionLayers => [];
        public DetectionSelection? SelectedDetection => null;
        public void SelectDetection(DetectionSelection? selection) { }
        public IReadOnlyList<CameraZone> Zones => [];
        public IReadOnlyList<CameraRect> DetectionAreas => [];
        public IReadOnlyList<MotionGridData> MotionGrids => [];
        public DetectionBoxStyle DetectionBoxStyle => default!;
        public bool IsConnected => true;
        public event EventHandler? OverlayChanged { add { } remove { } }
    }
}
