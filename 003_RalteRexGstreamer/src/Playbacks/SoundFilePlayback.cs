/*
 * Plays an audio file through a playbin whose audio goes into a custom sink bin (queue, convert,
 * resample, sink). Without Loop, EOS raises Finished. With Loop, the first ASYNC_DONE arms one
 * flushing segment seek from 0. Each SEGMENT_DONE then issues a non-flushing segment seek to
 * repeat the file. Bus handlers are attached in the constructor and detached in OnDisposing.
 * Volume changes only take effect after Start has built the sink.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Gst;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.ElementDefinition;
using System.Threading;

namespace RalteRex.Gstreamer.Playbacks;

public class SoundFilePlayback : GstPlaybackBase
{
    /// <summary>
    /// This is the only flag set on playbin, so only the audio stream is played.
    /// </summary>
    private const int GST_PLAY_FLAG_AUDIO = 2;

    private readonly string _audioFile;

    private readonly string _uri;

    /// <summary>
    /// Starts at 0 and is set to 1 atomically on the first arm. It is never reset, so later
    /// ASYNC_DONE messages do not seek again.
    /// </summary>
    private int _segmentSeekArmed;

    public bool Loop { get; set; }
    public event EventHandler? Finished;

    public SoundFilePlayback(string audioFile, GstStreamEventSource eventSource)
        : base("sound_playback", new NullBackend(), eventSource, new NullVideoViewProvider())
    {
        _audioFile = audioFile;
        _uri = @"file:///" + _audioFile;

        _eventSource.OnEos += OnEos; // Normal EOS when not looping
        _eventSource.OnSegmentDone += OnSegmentDone; // Segment EOS (looping seek mode)
        _eventSource.OnAsyncDone += OnAsyncDone; // Arm segment seek here, when PLAYING is reached.
    }

    public override PlaybackType PlaybackType => PlaybackType.SoundFile;

    private void OnEos(object? sender, EventArgs e)
    {
        // Loop is read when the message arrives, so toggling it during playback decides whether
        // Finished fires.
        if (!Loop) { Finished?.Invoke(this, EventArgs.Empty); }
    }

    private void OnAsyncDone(object? sender, EventArgs e)
    {
        if (!Loop) { return; }

        // Arm exactly once, from the bus-dispatch thread while the pipeline is PLAYING.
        // SEGMENT_DONE then loops it with no gap.
        if (Interlocked.Exchange(ref _segmentSeekArmed, 1) != 0) { return; }

        // The Segment flag makes the pipeline post SEGMENT_DONE instead of EOS at the stop
        // position; -1 as stop means the end of the stream. Flush discards already queued data
        // before playback restarts at 0.
        var armed = Pipeline.Seek(
            1.0,
            Format.Time,
            SeekFlags.Segment | SeekFlags.Flush | SeekFlags.Accurate,
            SeekType.Set,
            0,
            SeekType.Set,
            -1);
        _eventSource.Info("Segment loop armed: {0}", armed);
    }

    private void OnSegmentDone(object? sender, EventArgs e)
    {
        if (!Loop) { return; }

        // No FLUSH: SEGMENT_DONE is posted once the segment has drained, so the seek here
        // lands at a stream boundary — seamless repeat.
        Pipeline.Seek(
            1.0,
            Format.Time,
            SeekFlags.Segment | SeekFlags.Accurate,
            SeekType.Set,
            0,
            SeekType.Set,
            -1);
    }

    public override async Task Start()
    {
        var audioSink = BuildAudioSinkBin();
        // playbin is the only element here; the bin from BuildAudioSinkBin is handed to it through
        // its audio_sink property.
        var root = Link(new ElementDefinitionBase[]
        {
            PipelineHelpers.New("playbin", "playbin", new { uri = _uri, flags = GST_PLAY_FLAG_AUDIO, audio_sink = audioSink }, null)
        }, null);
        _playBin = root.Linked.First();

        UpdateCapabilities(c =>
        {
            c.IsAudioAvailable = true;
        });

        await StartInternal();
    }

    private Bin BuildAudioSinkBin()
    {
        var bin = new Bin("audio-sink-bin");

        var definition = Link(new ElementDefinitionBase[]
        {
            PipelineHelpers.GstQueue2("audio-queue-in", 30, TimeSpan.FromMilliseconds(2000), 0, false),
            PipelineHelpers.New("audioconvert", null, null),
            PipelineHelpers.New("audioresample", null, null),
            CreateAudioSink("audio-sink")
        }, bin);

        // The last linked element is the actual sink, whose volume property SetVolume adjusts.
        _audioSink = definition.Linked.Last();

        var firstAudioSink = definition.Linked.First();
        // Exposes the queue's sink pad as the bin's "sink" pad so playbin can link its audio
        // output into the bin.
        var pad = new GhostPad("sink", firstAudioSink.GetStaticPad("sink"));

        bin.AddPad(pad);

        return bin;
    }

    protected override void SetVolume(int volume)
    {
        // Maps 0–100 to 0.0–1.0, e.g. 50 gives 0.5. Before Start, _audioSink is null and the call
        // does nothing.
        if (_audioSink is not null) { _audioSink["volume"] = volume / 100d; }
    }

    protected override void OnDisposing()
    {
        // Detaching from the shared event source stops later bus messages from reaching this
        // disposed instance.
        _eventSource.OnEos -= OnEos;
        _eventSource.OnSegmentDone -= OnSegmentDone;
        _eventSource.OnAsyncDone -= OnAsyncDone;
    }

    private Element? _audioSink;
    private Element? _playBin;
}
