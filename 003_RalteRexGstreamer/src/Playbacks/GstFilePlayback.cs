using Gst;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using Task = System.Threading.Tasks.Task;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Plays a local video file (a saved clip): it can be paused, seeked, stepped a frame at a time
/// and played at another rate. Video goes to the "video-tee" for branches, audio to the audio sink.
/// </summary>
public class GstFilePlayback : GstPlaybackBase
{
    private const string DecodeBinName = "file-decodebin";
    private static readonly TimeSpan DefaultFrameDuration = TimeSpan.FromMilliseconds(40);

    private readonly string _filePath;

    public GstFilePlayback(string filePath, IGstreamerBackend backend, GstStreamEventSource eventSource, IVideoViewProvider videoViewProvider)
        : base(PipelineHelpers.PipelineName("pipe-file", Path.GetFileNameWithoutExtension(filePath)), backend, eventSource, videoViewProvider)
    {
        _filePath = filePath;
    }

    public override PlaybackType PlaybackType => PlaybackType.File;

    /// <summary>The playback rate last applied; negative plays backwards.</summary>
    public double Rate { get; private set; } = 1.0;

    public override async Task Start()
    {
        var uri = new Uri(Path.GetFullPath(_filePath)).AbsoluteUri;
        Link([PipelineHelpers.New("uridecodebin", DecodeBinName, new { uri })]);
        await StartInternal();
    }

    protected override void OnPadAddedToElement(Element element, PadAddedArgs args)
    {
        if (element.Name != DecodeBinName)
            return;

        using var caps = args.NewPad.CurrentCaps;
        var media = caps is { Size: > 0 } ? caps[0].Name : "";
        if (media.StartsWith("video"))
        {
            LinkFromPad(args.NewPad, [PipelineHelpers.New("tee", "video-tee", new { allow_not_linked = true })]);
        }
        else if (media.StartsWith("audio"))
        {
            LinkFromPad(args.NewPad,
            [
                PipelineHelpers.GstQueue2("q_audio"),
                PipelineHelpers.New("audioconvert"),
                PipelineHelpers.New("audioresample"),
                CreateAudioSink()
            ]);
            UpdateCapabilities(c => c.IsAudioAvailable = true);
        }
    }

    public Task PlayAsync() => _pipeline.SetStateAsync(_eventSource, State.Playing);

    public Task PauseAsync() => _pipeline.SetStateAsync(_eventSource, State.Paused);

    public bool Seek(TimeSpan position) => SeekAt(position, Rate);

    /// <summary>Plays on from the current position at <paramref name="rate"/> (not 0).</summary>
    public bool SetRate(double rate)
    {
        if (rate == 0 || QueryPosition() is not { } position || !SeekAt(position, rate))
            return false;

        Rate = rate;
        return true;
    }

    public Task<bool> StepForwardAsync() => StepAsync(1);

    public Task<bool> StepBackwardAsync() => StepAsync(-1);

    // Pauses, then seeks one frame duration forward or back.
    private async Task<bool> StepAsync(int frames)
    {
        await PauseAsync();
        if (QueryPosition() is not { } position)
            return false;

        var target = position + frames * FrameDuration;
        return SeekAt(target < TimeSpan.Zero ? TimeSpan.Zero : target, Rate);
    }

    // One frame at the video's declared rate, 40 ms when the rate is unknown.
    private TimeSpan FrameDuration
    {
        get
        {
            using var pad = FindNullable("video-tee")?.GetStaticPad("sink");
            using var caps = pad?.CurrentCaps;
            return caps is { Size: > 0 } && caps[0].GetFraction("framerate", out var numerator, out var denominator) && numerator > 0
                ? TimeSpan.FromSeconds((double)denominator / numerator)
                : DefaultFrameDuration;
        }
    }

    // A forward rate plays from the position on; a backward rate plays from the start up to it.
    private bool SeekAt(TimeSpan position, double rate)
    {
        var positionNs = (long)position.TotalNanoseconds;
        return rate > 0
            ? _pipeline.Seek(rate, Format.Time, SeekFlags.Flush | SeekFlags.Accurate, SeekType.Set, positionNs, SeekType.None, 0)
            : _pipeline.Seek(rate, Format.Time, SeekFlags.Flush | SeekFlags.Accurate, SeekType.Set, 0, SeekType.Set, positionNs);
    }

    protected override void OnDisposing()
    {
    }
}
