using System.Drawing;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using static RalteRex.Tests.Gstreamer.GstTestHost;

namespace RalteRex.Tests.Gstreamer;

public class PlaybackTests
{
    public PlaybackTests() => EnsureStarted();

    [Fact]
    public async Task Rtsp_playback_delivers_frames_of_the_requested_size()
    {
        using var camera = await StandIn.RtspCamera();
        var events = new GstStreamEventSource();
        await using var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{camera.Port}/h264"), events, NoViews);

        using var frameData = new ExtractedFrameData();
        var frame = await FirstFrame(playback, events, new Size(160, 120), f => f.ExtractFrame(frameData));

        Assert.Equal(new Size(160, 120), frame);
        Assert.Equal(160 * 120 * 4, frameData.DataSize);
    }

    /// <summary>
    /// Starts the playback, asks its video tee for a branch and returns the size of the first
    /// frame the branch delivers (inspect sees it first, on the streaming thread).
    /// </summary>
    internal static async Task<Size> FirstFrame(GstPlaybackBase playback, GstStreamEventSource events, Size size,
        Action<IVideoFrame>? inspect = null)
    {
        var teeCreated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        events.OnVideoTeeCreated += (_, _) => teeCreated.TrySetResult();
        await playback.Start();
        await teeCreated.Task.WaitAsync(Patience);

        await using var branch = playback.RequestVideoBranch(size, "RGBA", false)!;
        var frame = new TaskCompletionSource<Size>(TaskCreationOptions.RunContinuationsAsynchronously);
        branch.FrameReceived += (_, e) =>
        {
            if (frame.Task.IsCompleted)
                return;
            inspect?.Invoke(e.Sample);
            frame.TrySetResult(e.Sample.Size);
        };
        return await frame.Task.WaitAsync(Patience);
    }
}
