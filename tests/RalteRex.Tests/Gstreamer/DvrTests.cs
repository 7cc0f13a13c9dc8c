using System.Drawing;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.DvrRecording;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using static RalteRex.Tests.Gstreamer.GstTestHost;
using static RalteRex.Tests.Gstreamer.PlaybackTests;

namespace RalteRex.Tests.Gstreamer;

/// <summary>
/// Shares the Gstreamer collection with PlaybackTests, so xUnit runs the two classes one after the
/// other rather than in parallel.
/// </summary>
[Collection("Gstreamer")]
public class DvrTests
{
    /// <summary>
    /// The recorder and TsVideoExtractor are both given this same segment length.
    /// </summary>
    private static readonly TimeSpan SegmentDuration = TimeSpan.FromSeconds(1);

    /// <summary>
    /// xUnit builds a new instance for each test, but EnsureStarted initializes GStreamer only on
    /// its first call.
    /// </summary>
    public DvrTests() => EnsureStarted();

    [Fact]
    public async Task Dvr_recording_writes_segments_that_play_back()
    {
        using var camera = await StandIn.RtspCamera();
        var (playback, branch) = await StartCamera(camera);
        // The tuple parts are bound to using declarations because the tuple itself is not
        // disposable. Both are disposed in reverse order, after the recorder.
        await using var _ = playback;
        await using var __ = branch;
        var dvrDir = NewFolder("dvr");
        await using var recorder = playback.StartDvrRecording(dvrDir, SegmentDuration);

        // Once a third segment is open the first one is finished.
        await Until(() => Directory.GetFiles(dvrDir, "seg_*.mkv").Length >= 3);
        // Ordering by last write time picks the oldest segment, which is the finished one.
        var segment = Directory.GetFiles(dvrDir, "seg_*.mkv").OrderBy(File.GetLastWriteTimeUtc).First();

        var events = new GstStreamEventSource();
        await using var file = new GstFilePlayback(segment, new SoftwareBackend(), events, NoViews);
        await using var fileBranch = await StartBranch(file, events, Size.Empty);
        // With Size.Empty the branch is not scaled, so the size seen is the recorded frame size.
        Assert.Equal(new Size(320, 240), await NextFrame(fileBranch));
    }

    [Fact]
    public async Task Clip_export_writes_an_mp4_of_the_asked_length()
    {
        using var camera = await StandIn.RtspCamera();
        var (playback, branch) = await StartCamera(camera);
        await using var _ = playback;
        await using var __ = branch;
        var dvrDir = NewFolder("dvr");
        await using var recorder = playback.StartDvrRecording(dvrDir, SegmentDuration);
        // The clip window starts two seconds from now and lasts two seconds, so it lies wholly in
        // video recorded after this point.
        var from = DateTime.Now.AddSeconds(2);
        var to = from.AddSeconds(2);
        // A keyframe well past the clip end means the segments holding the clip are finished.
        Assert.True(await recorder.WaitForRecordedAsync(to.AddSeconds(1.5), Patience));

        var clip = Path.Combine(dvrDir, "clip.mp4");
        Assert.NotNull(await new TsVideoExtractor(SegmentDuration).ExtractClipAsync(dvrDir, from, to, clip));

        var events = new GstStreamEventSource();
        await using var file = new GstFilePlayback(clip, new SoftwareBackend(), events, NoViews);
        await using var fileBranch = await StartBranch(file, events, Size.Empty);
        await NextFrame(fileBranch);
        // The duration is queried after a frame has arrived, and half a second either side of the
        // two seconds asked for is accepted.
        Assert.InRange(file.QueryDuration()!.Value.TotalSeconds, 1.5, 2.5);
    }

    private static async Task<(GstRtspPlayback, IAsyncDisposable)> StartCamera(StandIn camera)
    {
        var events = new GstStreamEventSource();
        // H.264 with AAC audio: the recorder also taps the audio tee.
        var playback = new GstRtspPlayback(new SoftwareBackend(), Camera($"rtsp://127.0.0.1:{camera.Port}/h264"), events, NoViews);
        var branch = await StartBranch(playback, events, Size.Empty);
        await NextFrame(branch);
        return (playback, branch);
    }
}
