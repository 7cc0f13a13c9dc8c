/*
 * Supervises one live camera stream: builds a GStreamer playback for the configured source, tracks
 * its Connecting, Started and Disconnected states, and tears down and rebuilds the playback when
 * it fails. Start creates the first playback, then runs ReconnectThread, a polling loop that
 * promotes Connecting to Started once frames arrive and reconnects with exponential backoff on
 * stalls, timeouts, disconnects, or the delay and low-FPS watchdogs. Playback error, end-of-stream
 * and frame events arrive through EventSource and feed SetState, which wakes the loop through a
 * one-slot semaphore and starts or stops the DVR recorder. Queries forward to the current
 * playback, or return null or a default when there is none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Helpers;
using RalteRex.Common.Plugin;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.DvrRecording;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Stats;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Helpers;
using RalteRex.Gui.LiveCamera.StreamSources;
using NLog;

namespace RalteRex.Gui.LiveCamera.Capture;

internal class LiveCaptureGst : ILiveCapture, IAsyncDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IVideoViewProvider _videoViewProvider;
    private readonly ConfigService _configService;
    private readonly StreamSourceService _streamSourceService;
    private readonly UsbCameraDeviceService _usbCameraDeviceService;
    private GstPlaybackBase? _playback;
    private CameraConfig _config;
    /// <summary>
    /// Consecutive reconnects since frames last flowed; drives the backoff and is reset to 0 by
    /// MarkFrameReceived.
    /// </summary>
    private int _reconnectAttempts = 0;
    /// <summary>
    /// Total reconnects since Start; written with Interlocked and read with Volatile because the
    /// supervisor loop runs on a pool thread.
    /// </summary>
    private int _reconnectCount;
    /// <summary>
    /// These timing defaults apply until ApplySupervisionTimings replaces them from an RTSP config.
    /// </summary>
    private TimeSpan _reconnectInterval = TimeSpan.FromSeconds(5);
    private TimeSpan _noFrameStallTimeout = TimeSpan.FromSeconds(15);
    private TimeSpan _connectTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Starts empty with a maximum count of 1, so at most one wake is pending; a second Release
    /// throws SemaphoreFullException, which the callers swallow.
    /// </summary>
    private readonly SemaphoreSlim _reconnectWake = new(0, 1);
    private TimeSpan _reconnectBackoffMax = TimeSpan.FromSeconds(15);

    public GstStreamEventSource EventSource { get; } = new();
    
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _reconnectLoopTask;
    private DateTime _connectingStartTime;
    /// <summary>
    /// The same segment length is passed to the DVR recorder and to the clip extractor.
    /// </summary>
    private static TimeSpan _recordingSegmentDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// DateTime.MinValue means no frame has been seen since the last connect attempt; the stall
    /// check skips that case.
    /// </summary>
    private DateTime _lastFrameTime = DateTime.MinValue;
    /// <summary>
    /// Set by the first user-facing error message of a connect attempt so later errors don't
    /// overwrite it; cleared on each new attempt and when frames flow.
    /// </summary>
    private bool _userErrorLatched;
    private bool _lowFpsWatchdogEnabled;
    /// <summary>
    /// Pairs of sample time and short-window FPS, one per supervisor tick, trimmed to the last
    /// LowFpsWatchdogPeriod.
    /// </summary>
    private readonly Queue<(DateTime, double)> _fpsSamples = new();
    private static readonly TimeSpan LowFpsWatchdogPeriod = TimeSpan.FromMinutes(1);
    private const double LowFpsWatchdogFraction = 0.4;
    /// <summary>
    /// Null disables the delay watchdog; it is only set for RTSP configs without camera clock
    /// recovery.
    /// </summary>
    private TimeSpan? _delayWatchdogLimit;
    private TimeSpan _delayWatchdogPeriod = TimeSpan.FromMinutes(1);
    /// <summary>
    /// When the in-app delay first rose above the limit in the current run of high readings; null
    /// otherwise.
    /// </summary>
    private DateTime? _delayHighSince;
    private DvrRecorder? _playbackRecorder;
    private int _volume = 100;
    private static readonly TimeSpan RecordingCatchUpTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Raw encoded-video tap owned by this capture object. It is handed to every playback,
    /// so it stays valid across the reconnect-driven playback swapout.
    /// </summary>
    public EncodedVideoTap EncodedVideo { get; } = new();

    public LiveCaptureGst(
        IVideoViewProvider videoViewProvider,
        ConfigService configService,
        StreamSourceService streamSourceService,
        UsbCameraDeviceService usbCameraDeviceService)
    {
        _videoViewProvider = videoViewProvider;
        _configService = configService;
        _streamSourceService = streamSourceService;
        _usbCameraDeviceService = usbCameraDeviceService;
        // _config is still null here, so the recorder step inside SetState does nothing.
        SetState(CaptureStatus.Stopped);

        // The same EventSource is passed to every playback, so these handlers keep receiving
        // events across reconnects; DisposeAsync removes them.
        EventSource.OnError += OnError;
        EventSource.OnEos += OnEos;
        EventSource.OnFrameReceived += OnFrameReceived;
    }

    private void OnFrameReceived(object? sender, EventArgs e)
    {
        // A frame is coming but the connect attempt has not committed to a state yet.
        // Wake the supervisor so it re-reads the playback timestamps within milliseconds
        // instead of waiting out the rest of its poll tick.
        if (State == CaptureStatus.Connecting)
        {
            try
            {
                _reconnectWake.Release();
            }
            catch (SemaphoreFullException)
            {
                // A wake is already pending.
            }
            catch (ObjectDisposedException)
            {
                // Capture is tearing down.
            }
        }
    }
    
    public CaptureStatus State { get; set; }
    public event EventHandler<CaptureStatus>? StateChanged;
    
    /// <summary>
    /// These properties read whichever playback is current, so their values change after a
    /// reconnect and fall back to defaults or null while none exists.
    /// </summary>
    public PlaybackCapabilities Capabilities => _playback?.Capabilities ?? PlaybackCapabilities.Default;
    public PlaybackType PlaybackType => _playback?.PlaybackType ?? PlaybackType.Unknown;
    public StreamInfo? StreamInfo => _playback?.Stats.StreamInfo;
    public InAppDelay? InAppDelay => _playback?.InAppDelay;
    public double? MeasuredFps => _playback?.Stats.MeasuredFps;
    public double? MeasuredFpsShortWindow => _playback?.Stats.MeasuredFpsShortWindow;
    public EncodedStreamStats? EncodedStats => _playback?.Stats.Encoded;
    public int ReconnectCount => Volatile.Read(ref _reconnectCount);
    public DateTime? ConnectedSince { get; private set; }
    public DateTime? LastReconnectTime { get; private set; }
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// The value is kept even with no playback, and CreateCameraParameters copies it into each new
    /// playback's parameters.
    /// </summary>
    public int Volume
    {
        get => _volume;
        set { _playback?.Volume = value; _volume = value; }
    }

    /// <summary>
    /// Resets the counters, creates the token that later cancels the loop and stream resolution,
    /// and awaits the first connect attempt before launching the supervisor loop; a failed first
    /// attempt just leaves the state Disconnected for the loop to retry.
    /// </summary>
    public async Task Start(CameraConfig config)
    {
        _config = config;
        // Applied before the first playback so the loop uses the config's timings from its first
        // tick.
        ApplySupervisionTimings(config);
        Interlocked.Exchange(ref _reconnectCount, 0);
        LastReconnectTime = null;
        _cancellationTokenSource = new CancellationTokenSource();
        await CreateAndStartPlayback(_config);
        var token = _cancellationTokenSource.Token;
        
        _reconnectLoopTask = Task.Run(() => ReconnectThread(token));
    }

    /// <summary>
    /// If the failure came within 800 ms of starting to connect, waits a full 800 ms more: a
    /// failure at 200 ms turns Disconnected at about 1000 ms, so a brief Connecting state stays
    /// visible.
    /// </summary>
    private async Task DisconnectTransitionDelay()
    {
        if (DateTime.Now - _connectingStartTime < TimeSpan.FromMilliseconds(800))
            await Task.Delay(800);
    }

    private async Task CreateAndStartPlayback(CameraConfig cameraConfig)
    {
        if (cameraConfig.ProtocolConfig is CameraProtocolRtspConfig rtspConfig)
            EventSource.Info("Start playback: {0}", new { CameraConfig = cameraConfig.Path, rtspConfig.Protocol, rtspConfig.Profile });
        else
            EventSource.Info("Start playback: {0}", new { CameraConfig = cameraConfig.Path });

        // A new attempt may record a fresh user error message; Connecting and its start time feed
        // the connect-timeout check in the loop.
        _userErrorLatched = false;
        SetState(CaptureStatus.Connecting); 
        _connectingStartTime = DateTime.Now;
        
        var playback = await CreatePlayback(cameraConfig);
        if (playback == null)
        {
            await DisconnectTransitionDelay();
            SetState(CaptureStatus.Disconnected);
            return;
        }
        // Assigned before starting so frame events and the loop see this playback; the shared tap
        // is attached before Start is called.
        _playback = playback;
        playback.EncodedVideoTap = EncodedVideo;
        var started = await StartPlayback(playback, cameraConfig);
        if (!started)
        {
            // The failed playback is disposed here; the resulting Disconnected state makes the
            // loop run a new attempt.
            await _playback.DisposeAsync();
            await DisconnectTransitionDelay();
            SetState(CaptureStatus.Disconnected);
        }
    }

    /// <summary>
    /// Logs and returns null rather than throwing on a null config or any construction error, so
    /// CreateAndStartPlayback turns either into Disconnected; each attempt gets a new D3D11
    /// backend.
    /// </summary>
    private async Task<GstPlaybackBase?> CreatePlayback(CameraConfig uri)
    {
        if (uri == null)
        {
            EventSource.Error("uri is null");
            return null;
        }

        try
        {
            return await CreateGstPlayback(uri, new D3D11GstreamerBackend());
        }
        catch (Exception ex)
        {
            EventSource.Error("Failed to create capture: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Applies the config's volume, then awaits Start; any exception is logged and becomes false.
    /// </summary>
    private async Task<bool> StartPlayback(GstPlaybackBase playback, CameraConfig config)
    {
        if (playback == null) return false;
        try
        {
            playback.Volume = config.Volume;
            await playback.Start();
            return true;
        }
        catch (Exception ex)
        {
            EventSource.Error("Failed to start playback: {0}", ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Called only from the supervisor loop when the playback's frame timestamp advances; promoting
    /// Connecting to Started also starts the DVR recorder through SetState.
    /// </summary>
    private void MarkFrameReceived()
    {
        _lastFrameTime = DateTime.Now;
        _reconnectAttempts = 0;
        LastErrorMessage = null;
        _userErrorLatched = false;
        // Connected once frames flow.
        if (State == CaptureStatus.Connecting)
            SetState(CaptureStatus.Started);
    }

    /// <summary>
    /// Keeps only the first non-null user message per attempt, so a follow-up error from the same
    /// failure can't replace it.
    /// </summary>
    private void RecordUserErrorMessage(string? userMessage)
    {
        if (userMessage == null || _userErrorLatched)
            return;
        _userErrorLatched = true;
        LastErrorMessage = userMessage;
    }
    
    /// <summary>
    /// From Started it disconnects at once, from Connecting after the transition delay; in any
    /// other state it only logs. Item1 is the message, Item2 the optional exception, Item3 the
    /// user-facing message.
    /// </summary>
    private async void OnError(object? sender, (string, Exception?, string? userMessage) args)
    {
        if (args.Item2 != null)
            EventSource.Error("OnError - {0}\nexception:\n{1}", args.Item1, args.Item2);
        else EventSource.Error("OnError: {0}", args.Item1);
        RecordUserErrorMessage(args.Item3);
        if (State == CaptureStatus.Started)
        {
            SetState(CaptureStatus.Disconnected);
        }
        else if (State == CaptureStatus.Connecting)
        {
            await DisconnectTransitionDelay();
            SetState(CaptureStatus.Disconnected);
        }
    }

    /// <summary>
    /// Same state transitions as OnError for an end of stream, without logging.
    /// </summary>
    private async void OnEos(object? sender, EventArgs e)
    {
        if (State == CaptureStatus.Started)
        {
            SetState(CaptureStatus.Disconnected);
        }
        else if (State == CaptureStatus.Connecting)
        {
            await DisconnectTransitionDelay();
            SetState(CaptureStatus.Disconnected);
        }
    }
    
    private async Task<GstPlaybackBase?> CreateGstPlayback(CameraConfig config, IGstreamerBackend backend)
    {
        var parameters = CreateCameraParameters(config);
        var uri = parameters.Path;

        if (UsbDeviceUri.IsUsbUri(uri))
            return new GstUsbPlayback(backend, parameters, _usbCameraDeviceService, EventSource, _videoViewProvider);

        if (_streamSourceService.CanResolve(uri))
        {
            // Uses the capture's token so DisposeAsync can cancel a pending resolution.
            var source = await _streamSourceService.Resolve(uri, EventSource, _cancellationTokenSource?.Token ?? default);
            if (source == null)
            {
                EventSource.Warning("No stream source resolver could resolve {0}", uri);
                return null;
            }

            // The resolved URI replaces the configured path; the other parameters are kept.
            return CreatePlaybackForSource(source, parameters.WithUri(source.Uri), backend);
        }

        if (uri.StartsWith("rtsp://"))
            return new GstRtspPlayback(backend, parameters, EventSource, _videoViewProvider);

        return new GstM3uPlayback(backend, parameters, EventSource, _videoViewProvider);
    }

    private GstPlaybackBase CreatePlaybackForSource(StreamSource source, CameraParameters parameters, IGstreamerBackend backend)
    {
        // Resolved sources of kind Rtsp use the RTSP playback; every other kind uses the M3U
        // playback.
        GstPlaybackBase? playback = source.Kind == StreamSourceKind.Rtsp
            ? new GstRtspPlayback(backend, parameters, EventSource, _videoViewProvider)
            : new GstM3uPlayback(backend, parameters, EventSource, _videoViewProvider);

        return playback;
    }
    
    private async Task ReconnectThread(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Frame time is polled from the playback rather than handled in
                    // OnFrameReceived, so the Connecting-to-Started promotion happens only on this
                    // loop.
                    var lastPlaybackFrame = _playback?.LastFrameTime;
                    if (lastPlaybackFrame != null
                        && lastPlaybackFrame != DateTime.MinValue
                        && lastPlaybackFrame > _lastFrameTime)
                        MarkFrameReceived();

                    // A stall needs a recorded frame; since _lastFrameTime is reset to MinValue on
                    // each reconnect, a fresh attempt is judged by the connect timeout instead.
                    var frameStalled = State == CaptureStatus.Started
                                       && _lastFrameTime != DateTime.MinValue
                                       && DateTime.Now - _lastFrameTime > _noFrameStallTimeout;
                    var connectingTimedOut = State == CaptureStatus.Connecting
                                             && DateTime.Now - _connectingStartTime > _connectTimeout;
                    var isDisconnected = State == CaptureStatus.Disconnected;
                    // Both watchdogs run every tick, even when another trigger fires, so their
                    // sampling state stays current.
                    var delayStuck = IsDelayStuckHigh();
                    var fpsStuck = IsFpsStuckLow();
                    if (frameStalled)
                        EventSource.Warning("No frames received for {0:g}, reconnecting...", _noFrameStallTimeout);
                    if (connectingTimedOut)
                        EventSource.Warning("Connection attempt timed out after {0:g}, reconnecting...", _connectTimeout);
                    if (isDisconnected)
                        EventSource.Warning("State = Disconnected, attempting to reconnect...");
                    if (frameStalled || connectingTimedOut || isDisconnected || delayStuck || fpsStuck)
                    {
                        // Watchdog history belongs to the old playback and is cleared so the new
                        // one starts measuring from scratch.
                        _delayHighSince = null;
                        _fpsSamples.Clear();
                        // Each consecutive reconnect waits a bit longer, so a camera that stays
                        // unreachable doesn't get hammered with a fresh connection attempt
                        // every reconnect interval.
                        if (_reconnectAttempts > 0)
                        {
                            // Backoff is 2^n - 1 seconds capped at _reconnectBackoffMax: for n =
                            // 1, 2, 3, 4 it waits 1, 3, 7, 15 s, and with the default 15 s cap
                            // every later attempt also waits 15 s. The first reconnect after
                            // frames flowed (n = 0) waits nothing.
                            var backoff = TimeSpan.FromSeconds(Math.Min(
                                Math.Pow(2, _reconnectAttempts) - 1, _reconnectBackoffMax.TotalSeconds));
                            if (backoff > TimeSpan.Zero)
                            {
                                EventSource.Warning("Reconnect backoff: waiting {0:g} before attempt {1}", backoff, _reconnectAttempts + 1);
                                await Task.Delay(backoff, token);
                            }
                        }

                        _reconnectAttempts++;
                        Interlocked.Increment(ref _reconnectCount);
                        LastReconnectTime = DateTime.Now;
                        var playback = _playback;
                        if (playback != null)
                        {
                            EventSource.Warning("Dispose playback..");
                            // The old playback is disposed before a new one is created; _playback
                            // keeps referring to it until CreateAndStartPlayback assigns a new
                            // playback.
                            await playback.DisposeAsync();
                        }
                        // Cleared so the new playback's first frame counts as new and the stall
                        // check waits for it.
                        _lastFrameTime = DateTime.MinValue;

                        if (_config != null)
                            await CreateAndStartPlayback(_config);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown past the generic handler so cancellation ends the loop instead of
                    // being logged and retried.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop carries on with the next tick.
                    EventSource.Error(ex, "Exception in reconnect thread: {0}", ex.Message);
                }

                // Sleep out the rest of the poll interval, but wake early when a connecting
                // stream delivers frames or the capture disconnects.
                await _reconnectWake.WaitAsync(_reconnectInterval, token);
            }
        }
        catch (OperationCanceledException)
        {
            EventSource.Info("Reconnect thread cancelled");
        }
    }
    
    /// <summary>
    /// Without uri the configured path is used; Volume comes from the current Volume property.
    /// </summary>
    private CameraParameters CreateCameraParameters(CameraConfig config, string? uri = null) => new()
    {
        Name = config.Name,
        Path = uri ?? config.Path,
        Volume = _volume,
        ProtocolConfig = CreateProtocolParameters(config),
    };

    /// <summary>
    /// Only RTSP configs change the timings and enable the low-FPS watchdog; other protocols keep
    /// whatever values the fields already hold.
    /// </summary>
    private void ApplySupervisionTimings(CameraConfig config)
    {
        if (config.ProtocolConfig is not CameraProtocolRtspConfig rtspConfig)
            return;
        var settings = rtspConfig.ResolveSettings();
        _noFrameStallTimeout = settings.NoFrameStallTimeout;
        _reconnectInterval = settings.ReconnectPollInterval;
        _reconnectBackoffMax = settings.ReconnectBackoffMax;
        _connectTimeout = settings.ConnectTimeout;
        // With camera clock recovery the delay watchdog stays off.
        _delayWatchdogLimit = settings.RecoverCameraClock
            ? null
            : TimeSpan.FromMilliseconds(settings.LatencyMs) + settings.DelayWatchdogMargin;
        _delayWatchdogPeriod = settings.DelayWatchdogPeriod;
        _delayHighSince = null;
        _lowFpsWatchdogEnabled = true;
        _fpsSamples.Clear();

    }

    /// <summary>
    /// Adds one sample per call, drops those older than one minute, and judges only once the oldest
    /// sample spans nearly the whole period (at least 54 s with a 5 s poll interval). It fires when
    /// the average is below 40% of the nominal rate, e.g. under 10 FPS for a 25 FPS stream; when
    /// disabled, not Started or lacking either rate it clears the samples.
    /// </summary>
    private bool IsFpsStuckLow()
    {
        var measured = _playback?.Stats.StreamFpsShortWindow;
        var expected = StreamInfo?.NominalFps;
        if (!_lowFpsWatchdogEnabled
            || State != CaptureStatus.Started
            || measured is not double measuredFps
            || expected is not > 0)
        {
            _fpsSamples.Clear();
            return false;
        }

        var now = DateTime.Now;
        _fpsSamples.Enqueue((now, measuredFps));
        while (_fpsSamples.Count > 0 && now - _fpsSamples.Peek().Item1 > LowFpsWatchdogPeriod)
        {
            _fpsSamples.Dequeue();
        }

        // Peek cannot fail here, since the sample just added is never older than the period.
        if (now - _fpsSamples.Peek().Item1 <
            LowFpsWatchdogPeriod - _reconnectInterval - TimeSpan.FromSeconds(1))
        {
            return false;
        }

        var average = _fpsSamples.Average(sample => sample.Item2);
        if (average >= expected.Value * LowFpsWatchdogFraction)
            return false;

        EventSource.Warning("Frame rate has averaged {0:0.0} FPS over {1:g} against {2:0.##} expected, reconnecting...",
            average, LowFpsWatchdogPeriod, expected.Value);
        return true;
    }

    /// <summary>
    /// True when the in-app delay has stayed above the configured limit for a full watchdog
    /// period.
    /// </summary>
    private bool IsDelayStuckHigh()
    {
        // No limit, a state other than Started or no delay reading resets the timer, so a later
        // high reading starts a new period.
        if (_delayWatchdogLimit is not { } limit || State != CaptureStatus.Started || InAppDelay is not { } delay)
        {
            _delayHighSince = null;
            return false;
        }

        // A single reading at or below the limit restarts the period, so only a delay that stays
        // high on every tick for the whole period triggers a reconnect.
        if (delay.TotalMs <= limit.TotalMilliseconds)
        {
            _delayHighSince = null;
            return false;
        }

        _delayHighSince ??= DateTime.Now;
        if (DateTime.Now - _delayHighSince.Value < _delayWatchdogPeriod)
            return false;

        EventSource.Warning("In-app delay {0:0} ms has stayed above {1:0} ms for {2:g} (camera clock jumped?), reconnecting...",
            delay.TotalMs, limit.TotalMilliseconds, _delayWatchdogPeriod);
        return true;
    }

    /// <summary>
    /// Maps each config type to its GStreamer parameter type; a null config returns null, and an
    /// unrecognised type is logged and also returns null.
    /// </summary>
    private CameraProtocolParameters? CreateProtocolParameters(CameraConfig config)
    {
        if (config.ProtocolConfig == null)
            return null;
        
        if (config.ProtocolConfig is CameraProtocolRtspConfig rtspConfig)
            return new CamaraRtspParameters()
            {
                Profile = rtspConfig.Profile,
                AudioEnabled = rtspConfig.AudioEnabled,
                Latency = rtspConfig.Latency,
                Protocol = rtspConfig.Protocol,
            };
        if (config.ProtocolConfig is CameraProtocolM3UConfig)
            return new CameraM3UParamters();
        if (config.ProtocolConfig is CameraProtocolUsbConfig usbConfig)
            return new CameraUsbParameters()
            {
                DeviceName = usbConfig.DeviceName,
                Format = usbConfig.Format,
            };
        
        _logger.Error("Unknown protocol config type: {0}", config.ProtocolConfig?.GetType().Name);
        return null;
    }

    public StreamHealth? QueryStreamHealth() => _playback?.QueryStreamHealth();

    public string? GetPipelineDotData() => _playback?.GetPipelineDotData();
    
    public TimeSpan? QueryPosition() => _playback?.QueryPosition();
    
    public TimeSpan? QueryDuration() => _playback?.QueryDuration();

    /// <summary>
    /// Does nothing without a current playback, and is not re-issued to playbacks the loop creates
    /// later.
    /// </summary>
    public void StartRecording(string fileName)
    {
        _playback?.StartRecording(fileName);
    }

    public async Task StopRecording()
    {
        if (_playback != null)
            await _playback.StopRecording();
    }

    /// <summary>
    /// Waits up to 30 s for the DVR recorder to have written up to the clip end, then extracts from
    /// the segment directory whether or not it caught up.
    /// </summary>
    public async Task<DateTime?> ExtractClipAsync(DateTime @from, DateTime to, string outputFile)
    {
        if (_config == null)
        {
            EventSource.Error("Cannot extract clip - config is null");
            return null;
        }

        // Must match the directory name built in StartStopRecorder, or the extractor reads a
        // folder the recorder never writes.
        var recordingName = $"{_config.Id:N}_{_config.Name}";
        var continuousSegmentDir = Path.Combine(EnvHelper.GetDvrPath(), recordingName);

        // The clip end is usually "now": hold the request until the recording covers it,
        // so a clip request doesn't extract a stale video.
        if (_playbackRecorder is { } recorder)
        {
            var waitStarted = DateTime.Now;
            var caughtUp = await recorder.WaitForRecordedAsync(to, RecordingCatchUpTimeout);
            var waited = DateTime.Now - waitStarted;
            if (!caughtUp)
                EventSource.Warning("Clip end {0:HH:mm:ss.fff} not recorded after {1:F1} s - extracting what the DVR has", to, waited.TotalSeconds);
            else if (waited > TimeSpan.FromMilliseconds(50))
                EventSource.Info("Waited {0:F1} s for the DVR to record up to the clip end {1:HH:mm:ss.fff}", waited.TotalSeconds, to);
        }

        return await new TsVideoExtractor(_recordingSegmentDuration)
            .ExtractClipAsync(continuousSegmentDir, from, to, outputFile);
    }
    
    /// <summary>
    /// async void so synchronous callers can use it; the recorder start or stop runs after the
    /// state and events are updated. An unchanged state returns early, so repeated Disconnected
    /// calls raise no events.
    /// </summary>
    private async void SetState(CaptureStatus newState)
    {
        if (newState == State)
            return;

        var oldState = State;
        State = newState;
        // ConnectedSince is set on entering Started and cleared on leaving it, and left alone for
        // other transitions.
        if (newState == CaptureStatus.Started)
            ConnectedSince = DateTime.Now;
        else if (oldState == CaptureStatus.Started)
            ConnectedSince = null;
        // Subscribers see the new state before the log line and before the recorder reacts.
        StateChanged?.Invoke(this, newState);
        EventSource.Info("State changed from {0} to {1}", oldState, newState);
        
        if (newState == CaptureStatus.Disconnected)
        {
            // No point in waiting out the rest of the supervision interval - the supervisor
            // itself decides when the backoff lets the next attempt through.
            try
            {
                _reconnectWake.Release();
            }
            catch (SemaphoreFullException)
            {
                // A wake is already pending.
            }
            catch (ObjectDisposedException)
            {
                // Capture is tearing down.
            }
        }

        await StartStopRecorder(newState);
    }
    
    /// <summary>
    /// Starts a DVR recording whenever the state becomes Started and disposes it on any other
    /// state; without a config or playback it returns before touching the recorder.
    /// </summary>
    private async Task StartStopRecorder(CaptureStatus newState)
    {
        if (_config == null || _playback == null)
            return;

        if (newState == CaptureStatus.Started)
        {
            var recordingName = $"{_config.Id:N}_{_config.Name}";
            var recordingRootTsPath = Path.Combine(EnvHelper.GetDvrPath(), recordingName);
            var burnTimestamp = _configService.Config.BurnTimestampInRecordings;
            // Records into the DVR path under the id formatted with "N" plus the camera name, in
            // 30 s segments, taking timestamp burning from the global config at this moment.
            _playbackRecorder = _playback.StartDvrRecording(recordingRootTsPath, _recordingSegmentDuration, burnTimestamp);
        }
        else if (_playbackRecorder != null)
        {
            await _playbackRecorder.DisposeAsync();
            _playbackRecorder = null;
        }
    }

    public IVideoBranch? RequestVideoBranch(Size size, string format, bool isFlipped, string? memoryType = null, string purpose = "video") =>
        _playback?.RequestVideoBranch(size, format, isFlipped, memoryType, purpose);

    /// <summary>
    /// Order matters: Stopping stops the recorder, the token cancels the loop and any pending
    /// resolve, the loop is awaited before the playback is disposed so it cannot create another,
    /// and the semaphore goes last so late Release calls hit the caught ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SetState(CaptureStatus.Stopping);
        _cancellationTokenSource?.Cancel();
        if (_reconnectLoopTask != null)
        {
            try
            {
                // Exceptions from the finished loop are ignored; cancellation is already handled
                // inside it.
                await _reconnectLoopTask;
            }
            catch{}
            _reconnectLoopTask = null;
        }
        if (_playback != null)
        {
            await _playback.DisposeAsync();
            _playback = null;
        }
        SetState(CaptureStatus.Stopped);
        EventSource.OnEos -= OnEos;
        EventSource.OnError -= OnError;
        EventSource.OnFrameReceived -= OnFrameReceived;
        _reconnectWake.Dispose();
    }
}
