using System.Drawing;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;
using RalteRex.Gstreamer.Playbacks;
using static RalteRex.Tests.Gstreamer.GstTestHost;

namespace RalteRex.Tests.Gstreamer;

[Collection("Gstreamer")]
public class PlaybackTests
{
    public PlaybackTests() => EnsureStarted();

    [Fact]
    public async Task Rtsp_playback_delivers_frames_of_the_requested_size()
    {
        using var camera = await StandIn.RtspCamera();
        var events = new GstStreamEventSource();
        await using var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{camera.Port}/h264"), events, NoViews);

        await using var branch = await StartBranch(playback, events, new Size(160, 120));
        using var frameData = new ExtractedFrameData();

        Assert.Equal(new Size(160, 120), await NextFrame(branch, f => f.ExtractFrame(frameData)));
        // The branch was asked for RGBA at 160×120, so the extracted frame holds 160 × 120 × 4 =
        // 76,800 bytes at four bytes per pixel.
        Assert.Equal(160 * 120 * 4, frameData.DataSize);
    }

    [Fact]
    public async Task Hls_playback_plays_a_playlist_served_over_http()
    {
        var folder = NewFolder("hls");
        // 75 frames at 25/1 give three seconds of video, and key-int-max=25 puts a keyframe in
        // every second. With target-duration=1 the segments come out about one second long. The
        // zero limits keep every segment on disk and in the playlist.
        await RunGstLaunch("videotestsrc num-buffers=75 ! video/x-raw,width=320,height=240,framerate=25/1 ! x264enc key-int-max=25 ! " +
                           $"h264parse ! mpegtsmux ! hlssink target-duration=1 max-files=0 playlist-length=0 location={folder}/seg%05d.ts playlist-location={folder}/playlist.m3u8");
        // http.server serves the folder, so the playlist and its segments are fetched over HTTP
        // from loopback.
        using var server = await StandIn.HttpServer(folder);
        var events = new GstStreamEventSource();
        await using var playback = new GstM3uPlayback(new SoftwareBackend(), Camera($"http://127.0.0.1:{server.Port}/playlist.m3u8"), events, NoViews);

        await using var branch = await StartBranch(playback, events, Size.Empty);

        Assert.Equal(new Size(320, 240), await NextFrame(branch));
        Assert.Equal("H264", playback.Stats.StreamInfo.Codec);
    }

    [Fact]
    public async Task A_camera_that_cannot_be_reached_raises_the_error_event()
    {
        var events = new GstStreamEventSource();
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // thread that raises OnError.
        var error = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        events.OnError += (_, e) => error.TrySetResult(e.Message);
        // FreePort returns a port that nothing listens on, so the connection to the camera fails.
        await using var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{FreePort()}/none"), events, NoViews);

        // Start is not awaited before the error. The error event is awaited first, and Start must
        // then still finish within Patience rather than hang.
        var start = playback.Start();

        Assert.StartsWith("rtspsrc:", await error.Task.WaitAsync(Patience));
        await start.WaitAsync(Patience);
    }

    [Fact]
    public async Task A_usb_camera_that_is_not_connected_raises_the_error_event()
    {
        var events = new GstStreamEventSource();
        var error = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        events.OnError += (_, e) => error.TrySetResult(e.UserMessage);
        var camera = new CameraParameters { Name = "usb", Path = UsbDeviceUri.Create("/dev/video-none"), ProtocolConfig = new CameraUsbParameters() };
        await using var playback = new GstUsbPlayback(new SoftwareBackend(), camera, new UsbCameraDeviceService(), events, NoViews);

        // Start fails by throwing, yet the error event is raised as well, and the test checks
        // both.
        await Assert.ThrowsAsync<InvalidOperationException>(playback.Start);

        Assert.Equal("Camera not connected", await error.Task.WaitAsync(Patience));
    }

    [Fact]
    public async Task Stream_statistics_report_codec_frame_rate_and_health()
    {
        using var camera = await StandIn.RtspCamera();
        var events = new GstStreamEventSource();
        await using var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{camera.Port}/h265"), events, NoViews);
        var frames = 0;
        events.OnFrameReceived += (_, _) => Interlocked.Increment(ref frames);

        await using var branch = await StartBranch(playback, events, Size.Empty);
        // Waits for 60 frames, about 2.4 s at 25 fps, and for a measured rate. The "is > 0"
        // pattern is false while MeasuredFps is still null.
        await Until(() => Volatile.Read(ref frames) >= 60 && playback.Stats.MeasuredFps is > 0);

        var info = playback.Stats.StreamInfo;
        Assert.Equal(("H265", "avdec_h265", "TCP", 25.0), (info.Codec, info.Decoder, info.Transport, info.NominalFps));
        // The range 10 to 40 loosely brackets the nominal 25 fps.
        Assert.InRange(playback.Stats.MeasuredFps!.Value, 10, 40);
        // A null health report makes the lifted comparison false, so a missing report fails the
        // test as well.
        Assert.True(playback.QueryStreamHealth()?.Received > 0);
    }

    [Fact]
    public async Task Encoded_video_tap_hands_caps_the_recent_gop_and_buffers_to_a_subscriber()
    {
        using var camera = await StandIn.RtspCamera();
        var events = new GstStreamEventSource();
        var tap = new EncodedVideoTap();
        await using var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{camera.Port}/h264"), events, NoViews)
        {
            EncodedVideoTap = tap
        };
        // KeepRecentGop is static, so it is turned on only for this test and reset in finally so
        // that later tests see it off.
        EncodedVideoTap.KeepRecentGop = true;
        try
        {
            await using var branch = await StartBranch(playback, events, Size.Empty);
            // Two frames are awaited so that video has been flowing through the tap before the
            // subscriber is attached.
            await NextFrame(branch);
            await NextFrame(branch);

            var subscriber = new TapSubscriber();
            // The subscription is disposed as soon as one buffer has arrived, before the asserts
            // run.
            using (tap.Subscribe(subscriber))
                await Until(() => subscriber.Buffers > 0);

            Assert.True(tap.IsAttached);
            Assert.True(subscriber.Caps != IntPtr.Zero && subscriber.RecentGop > 0);
        }
        finally
        {
            EncodedVideoTap.KeepRecentGop = false;
        }
    }

    [Fact]
    public async Task Sound_file_playback_plays_to_the_end_and_reports_it()
    {
        var sound = Path.Combine(NewFolder("sound"), "alert.wav");
        await RunGstLaunch($"audiotestsrc num-buffers=10 ! wavenc ! filesink location={sound}");
        var events = new GstStreamEventSource();
        await using var playback = new SoundFilePlayback(sound, events) { Volume = 50 };
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        playback.Finished += (_, _) => finished.TrySetResult();

        await playback.Start();

        await finished.Task.WaitAsync(Patience);
    }

    /// <summary>
    /// Records what the tap hands over: the last caps pointer, the buffer count of the recent GOP,
    /// and a running buffer count. That count is incremented atomically because the test polls it
    /// from another thread.
    /// </summary>
    private sealed class TapSubscriber : IEncodedVideoSubscriber
    {
        public IntPtr Caps;
        public int RecentGop;
        public int Buffers;

        public void OnCaps(IntPtr caps) => Caps = caps;

        public void OnRecentGop(IReadOnlyList<IntPtr> buffers) => RecentGop = buffers.Count;

        public void OnBuffer(IntPtr buffer) => Interlocked.Increment(ref Buffers);
    }

    /// <summary>
    /// Runs gst-launch-1.0 quietly (-q) to make an input file, and fails the test unless the
    /// process exits with code 0 within Patience.
    /// </summary>
    internal static async Task RunGstLaunch(string pipeline)
    {
        using var process = System.Diagnostics.Process.Start("gst-launch-1.0", "-q " + pipeline);
        await process.WaitForExitAsync().WaitAsync(Patience);
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// Starts the playback and asks its video tee for an RGBA branch of the given size. The branch
    /// is asked for in the tee-created callback, as the program does, so it is linked before the
    /// first frame passes the tee (a short file could otherwise play out before it is linked).
    /// </summary>
    internal static async Task<IVideoBranch> StartBranch(GstPlaybackBase playback, GstStreamEventSource events, Size size)
    {
        var branch = new TaskCompletionSource<IVideoBranch>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The null-forgiving operator assumes a branch was granted. TrySetResult makes any later
        // firing of the event harmless.
        events.OnVideoTeeCreated += (_, _) => branch.TrySetResult(playback.RequestVideoBranch(size, "RGBA", false)!);
        await playback.Start();
        return await branch.Task.WaitAsync(Patience);
    }

    /// <summary>The size of the next frame the branch delivers (inspect sees the frame first).</summary>
    internal static async Task<Size> NextFrame(IVideoBranch branch, Action<IVideoFrame>? inspect = null)
    {
        var frame = new TaskCompletionSource<Size>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFrame(object? sender, GstNewSampleArgs e)
        {
            // The handler stays attached until the await resumes, so this guard keeps inspect from
            // running on frames after the first.
            if (frame.Task.IsCompleted)
                return;
            inspect?.Invoke(e.Sample);
            frame.TrySetResult(e.Sample.Size);
        }

        branch.FrameReceived += OnFrame;
        try
        {
            return await frame.Task.WaitAsync(Patience);
        }
        finally
        {
            // Unsubscribing in finally also removes the handler after a timeout.
            branch.FrameReceived -= OnFrame;
        }
    }
}
