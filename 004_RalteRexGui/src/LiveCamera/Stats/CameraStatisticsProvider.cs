/*
 * Turns the state of one attached live capture into display stats and throttled log lines. Attach
 * binds the capture, stream URI and camera name and resets the loss baseline and window; until it
 * is called, RefreshStats does nothing. Each RefreshStats call feeds the short-window frame rate
 * to a CameraFpsMonitor, pushes formatted stream and connection values, and calls PushHealthStats.
 * PushHealthStats turns cumulative packet counters into lost and late percentages over a rolling
 * window of probe deltas. Loss warnings are logged at most every 15 seconds and delay info at most
 * once a minute.
 */
using System;
using System.Collections.Generic;
using RalteRex.Common;
using RalteRex.Common.Models.Statistics;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Gstreamer.Stats;
using NLog;

namespace RalteRex.Gui.LiveCamera.Stats;

public class CameraStatisticsProvider : StatisticsProviderBase
{
    private static readonly TimeSpan LossLogInterval = TimeSpan.FromSeconds(15);
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan DelayLogInterval = TimeSpan.FromMinutes(1);

    // per-probe packet deltas of the last window plus the true previous probe to
    // compute the deltas against; 10 probes at 0.5 s = the last 5 seconds
    private const int LossWindowSamples = 10;
    /// <summary>
    /// A threshold in percent, not a fraction: 0.1 means one packet in a thousand lost or late over
    /// the window sets the issue text.
    /// </summary>
    private const double LossWarnPercent = 0.1;

    /// <summary>
    /// Holds one delta per probe, oldest first, and is trimmed to LossWindowSamples after each
    /// enqueue.
    /// </summary>
    private readonly Queue<(long Received, long Lost, long Late)> _lossWindow = new();
    /// <summary>
    /// The last probe seen, kept even when its delta was rejected, so the next delta is taken from
    /// it.
    /// </summary>
    private StreamHealth? _previousHealth;
    private ILiveCapture? _capture;
    private string? _streamUri;
    private CameraFpsMonitor? _fpsMonitor;
    private DateTime _lastLossLoggedAt = DateTime.MinValue;
    private DateTime _lastDelayLoggedAt = DateTime.MinValue;
    private string _cameraName;

    /// <summary>
    /// Rebinds to a new camera: it creates a fresh FPS monitor and drops the loss window and
    /// baseline, so no delta spans two streams; the capture reference is assigned only after that
    /// reset.
    /// </summary>
    public void Attach(ILiveCapture capture, string streamUri, string cameraName)
    {
        _streamUri = streamUri;
        _fpsMonitor = new CameraFpsMonitor(cameraName);
        _cameraName = cameraName;
        _lastLossLoggedAt = DateTime.MinValue;
        _lossWindow.Clear();
        _previousHealth = null;
        _capture = capture;
    }

    /// <summary>
    /// turns the cumulative per-probe counters of the capture into the indicator
    /// stats and a feedback string for the camera's stat source; the window and
    /// the previous probe are dropped whenever the counters are missing or drop
    /// back, e.g. after a reconnect
    /// </summary>
    private void PushHealthStats(ILiveCapture capture)
    {
        var health = capture.QueryStreamHealth();
        // A null result means no counters are available, so the window and baseline are dropped
        // and the loss stat shows '-' with no issue.
        if (health == null)
        {
            _previousHealth = null;
            _lossWindow.Clear();
            PushStat<string>("stream_loss", "-");
            PushStat<string>("video_issue", string.Empty);
            return;
        }

        PushStat<string>("stream_packets_lost", health.Lost.ToString());
        PushStat<string>("stream_packets_late", health.Late.ToString());
        PushStat<string>("stream_packets_recovered", health.Recovered.ToString());

        var previous = _previousHealth;
        _previousHealth = health;
        // The first probe after a reset only sets the baseline, because loss percentages need a
        // second probe to form a delta.
        if (previous == null)
            return;

        var delta = (Received: health.Received - previous.Received, Lost: health.Lost - previous.Lost, Late: health.Late - previous.Late);
        // A negative delta means the counters restarted; for example, previous Received 5000 and
        // current 120 gives -4880. The window is cleared, and the new probe stays as the baseline.
        if (delta.Received < 0 || delta.Lost < 0 || delta.Late < 0)
        {
            _lossWindow.Clear();
            return;
        }

        _lossWindow.Enqueue(delta);
        while (_lossWindow.Count > LossWindowSamples)
            _lossWindow.Dequeue();

        long received = 0, lost = 0, late = 0;
        foreach (var sample in _lossWindow)
        {
            received += sample.Received;
            lost += sample.Lost;
            late += sample.Late;
        }

        // Percentages are taken over every packet in the window: received 9975, lost 20 and late 5
        // give a total of 10000, which is 0.2% lost and 0.05% late. A window with no traffic shows
        // '-'.
        var total = received + lost + late;
        if (total <= 0)
        {
            PushStat<string>("stream_loss", "-");
            PushStat<string>("video_issue", string.Empty);
            return;
        }

        var lostPercent = 100.0 * lost / total;
        var latePercent = 100.0 * late / total;
        PushStat<string>("stream_loss", $"{lostPercent:0.##}% lost, {latePercent:0.##}% late");

        var issue = string.Empty;
        // Either share at or above the threshold sets an issue, and the larger share picks the
        // text. The example above reads '0.2% packet loss', while late packets outweighing lost
        // ones suggest raising latency.
        if (lostPercent >= LossWarnPercent || latePercent >= LossWarnPercent)
            issue = latePercent > lostPercent ? $"{latePercent:0.#}% packets late - raise latency" : $"{lostPercent:0.#}% packet loss";
        PushStat<string>("video_issue", issue);

        // A warning is logged only when an issue exists and 15 s have passed since the last loss
        // log; the stat itself updates on every probe.
        if (!string.IsNullOrEmpty(issue) && DateTime.Now - _lastLossLoggedAt >= LossLogInterval)
        {
            _lastLossLoggedAt = DateTime.Now;
            // The window length is 10 samples times 500 ms, divided by 1000 in integer arithmetic,
            // which gives 5 seconds.
            _logger.Warn("({0}) RTP loss over the last {1}s: {2:0.##}% lost, {3:0.##}% late (cumulative: received={4}, lost={5}, late={6}, recovered by RTX={7})",
                _cameraName, (LossWindowSamples * 500) / 1000, lostPercent, latePercent, health.Received, health.Lost, health.Late, health.Recovered);
        }
    }

    protected override void RefreshStats()
    {
        var capture = _capture;
        // There is nothing to report before Attach.
        if (capture is null) return;

        var info = capture.StreamInfo;
        var measuredFps = capture.MeasuredFps;
        // The monitor gets the short-window rate, while the displayed fps stat uses MeasuredFps.
        // NominalFps serves as the expected rate, and DeclaredFps is used only in the warning
        // text.
        _fpsMonitor?.Update(capture.State, capture.MeasuredFpsShortWindow, info?.NominalFps, info?.DeclaredFps);

        if (measuredFps != null)
            PushStat("fps", measuredFps.Value, "FPS");

        PushStat("resolution", FormatResolution(info));
        var delay = capture.InAppDelay;
        PushStat("delay_app", delay is { } d ? $"{d.TotalMs:0} ms" : "-");
        PushStat("delay_jitterbuffer", delay is { } dj ? $"{dj.JitterBufferMs:0} ms" : "-");
        // The time after the jitter buffer is the total minus the buffer, clamped at zero: a total
        // of 180 ms with a 200 ms buffer shows '0 ms'.
        PushStat("delay_after_jitterbuffer", delay is { } da ? $"{Math.Max(0, da.TotalMs - da.JitterBufferMs):0} ms" : "-");
        // Delay is logged at most once per minute, and only while a delay measurement exists.
        if (delay is { } delayMs && DateTime.Now - _lastDelayLoggedAt >= DelayLogInterval)
        {
            _lastDelayLoggedAt = DateTime.Now;
            _logger.Info("({0}) In-app delay: {1:0} ms (jitter buffer {2:0} ms, decode + display {3:0} ms)",
                _cameraName, delayMs.TotalMs, delayMs.JitterBufferMs, Math.Max(0, delayMs.TotalMs - delayMs.JitterBufferMs));
        }
        PushStat("stream_protocol", FormatProtocol(capture.PlaybackType, info?.Transport));
        PushStat("stream_codec", Or(info?.Codec));
        PushStat("stream_decoder", Or(info?.Decoder));
        // Shows for example '25 FPS (declares 30)' when both rates are known, the nominal rate
        // alone when no declared rate exists, and '-' when there is no nominal rate.
        PushStat("stream_nominal_fps", info?.NominalFps is { } nominal
            ? info.DeclaredFps is { } declared ? $"{nominal:0.##} FPS (declares {declared:0.##})" : $"{nominal:0.##} FPS"
            : "-");
        PushStat("stream_audio", capture.Capabilities.IsAudioAvailable ? "Yes" : "No");
        // The URI is shown with its user info replaced; see MaskCredentials.
        PushStat("stream_source", MaskCredentials(_streamUri));

        PushHealthStats(capture);

        PushStat("conn_state", capture.State.ToString());
        PushStat("conn_uptime", FormatUptime(capture.ConnectedSince));
        PushStat("conn_reconnects", capture.ReconnectCount.ToString());
        PushStat("conn_last_reconnect", capture.LastReconnectTime?.ToString("HH:mm:ss") ?? "-");
        PushStat("conn_last_error", Or(capture.LastErrorMessage));
    }

    private static string Or(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    private static string FormatResolution(StreamInfo? streamInfo)
    {
        // A missing stream info or an empty size displays as '-'.
        var resolution = streamInfo?.Resolution ?? System.Drawing.Size.Empty;
        return resolution.IsEmpty ? "-" : $"{resolution.Width}x{resolution.Height}";
    }

    private static string FormatProtocol(PlaybackType playbackType, string? transport)
    {
        var protocol = playbackType switch
        {
            PlaybackType.Rtsp => "RTSP",
            PlaybackType.HttpHlsOrM3uPlayback => "HLS / M3U",
            PlaybackType.UsbCameraPlayback => "USB camera",
            PlaybackType.File => "File",
            PlaybackType.SoundFile => "Sound file",
            _ => "-"
        };
        // The transport, when present, is appended, so a transport 'tcp' gives 'RTSP (tcp)'.
        return string.IsNullOrWhiteSpace(transport) ? protocol : $"{protocol} ({transport})";
    }

    private static string FormatUptime(DateTime? connectedSince)
    {
        if (connectedSince is null) return "-";

        var uptime = DateTime.Now - connectedSince.Value;
        // A connect time later than now is clamped to zero uptime.
        if (uptime < TimeSpan.Zero) uptime = TimeSpan.Zero;

        // An uptime of a day or more gets a day prefix, so 1 day 2 h 3 min 4 s shows as '1d
        // 02:03:04'; hh holds only the hours within the day.
        return uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime:hh\\:mm\\:ss}"
            : uptime.ToString("hh\\:mm\\:ss");
    }

    private static string MaskCredentials(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return "-";

        var schemeEnd = uri.IndexOf("://", StringComparison.Ordinal);
        // Without a scheme separator, the string is returned unchanged.
        if (schemeEnd < 0) return uri;

        var authorityStart = schemeEnd + 3;
        var slashIndex = uri.IndexOf('/', authorityStart);
        var authority = slashIndex < 0 ? uri[authorityStart..] : uri[authorityStart..slashIndex];
        // The last '@' in the authority is the split point, so an '@' inside a password is masked
        // too and one in the path is ignored. With no '@' there is no user info to mask.
        var atIndex = authority.LastIndexOf('@');
        if (atIndex < 0) return uri;

        return string.Concat(uri.AsSpan(0, authorityStart), "***", uri.AsSpan(authorityStart + atIndex));
    }
}
