/*
 * Connects a pipeline's bus to a GstStreamEventSource. The constructor subscribes to both
 * asynchronous and synchronous bus messages. OnSyncMessage answers NeedContext requests through
 * the playback, and OnBusMessage turns errors, warnings, end-of-stream, state, buffering,
 * async-done and segment-done messages into event-source notifications. Both handlers return early
 * once the playback is disposed. Error texts also go to EncoderFactory.NoteRuntimeFailure, so a
 * hardware encoder that cannot open a session is retired for later pipelines.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Gst;
using GLib;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Helpers;

public class GstEvents : IDisposable
{
    private readonly GstStreamEventSource _eventSource;
    private readonly Pipeline _pipeline;
    private readonly GstPlaybackBase _playback;
    private readonly Bus _bus;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so Dispose runs its teardown once even when
    /// called concurrently.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Starting at 100 makes the first report below 100 count as buffering started, and
    /// _lastBufferingLog at MinValue keeps the first message from being throttled.
    /// </summary>
    private int _lastBufferingPercent = 100;
    private DateTime _lastBufferingLog = DateTime.MinValue;

    /// <summary>
    /// Handlers are attached before the signal watch and sync emission are enabled; Dispose undoes
    /// the same steps.
    /// </summary>
    public GstEvents(GstStreamEventSource eventSource,
        Pipeline pipeline, GstPlaybackBase playback)
    {
        _eventSource = eventSource;
        _pipeline = pipeline;
        _playback = playback;
        _bus = pipeline.Bus;
        _bus.Message += OnBusMessage;
        _bus.SyncMessage += OnSyncMessage;
        _bus.AddSignalWatch();
        _bus.EnableSyncMessageEmission();
    }

    // Buffering messages can arrive at a high rate. Direction changes always log;
    // other updates log at most once per throttle window.
    private void LogBuffering(Message msg, int percent)
    {
        const int throttle = 1000;
        var wasBuffering = _lastBufferingPercent < 100;
        var buffering = percent < 100;
        var directionChanged = wasBuffering != buffering;
        _lastBufferingPercent = percent;
        // Example: 100 then 40 logs "Buffering 40% ... (started)", and 55 arriving 300 ms later is
        // skipped. A later 100 logs "Buffering finished" at once because the direction changed.
        // Only the log is throttled; NotifyBuffering still sees every value.
        if (!directionChanged && DateTime.Now - _lastBufferingLog < TimeSpan.FromMilliseconds(throttle))
            return;
        _lastBufferingLog = DateTime.Now;

        // The pointer read from the native message at this fixed offset is used only to name the
        // element in the log, and zero is logged as unknown.
        var src = Marshal.ReadIntPtr(((Opaque) msg).Handle, 80);
        var srcName = src == IntPtr.Zero ? "unknown" : GstHelper.GetElementName(src);
        if (directionChanged && !buffering)
            _eventSource.Info("Buffering finished: '{0}' reached 100%", srcName);
        else
            _eventSource.Info("Buffering {0}% posted by '{1}'{2}",
                percent, srcName, directionChanged ? " (started)" : "");
    }

    private void OnSyncMessage(object o, SyncMessageArgs args)
    {
        // NeedContext is answered on the thread that posts it.
        if (_playback.IsDisposed)
            return;

        using var msg = args.Message;
        if (msg.Type == MessageType.NeedContext)
        {
            msg.ParseContextType(out var contextType);
            var src = msg.Src.Handle;
            var srcName = GstHelper.GetElementName(src);
            var handled = _playback.TryHandleNeedContext(src, contextType);
            if (handled)
                _eventSource.Debug("Handled NeedContext message for element '{0}', context type '{1}'",
                    srcName, contextType);

            // NeedContext is passed on whether or not the playback supplied a context; every other
            // message type gets Drop.
            args.RetVal = BusSyncReply.Pass;
            return;
        }

        args.RetVal = BusSyncReply.Drop;
    }

    // A short HTTP error description when the error details carry an HTTP status code.
    private static string? BuildHttpErrorMessage(GException exc, Structure? details)
    {
        // Returns null unless details carry a nonzero http-status-code. Example: status 404 with
        // message "Not Found." gives "HTTP 404 — Not Found", and an empty message gives just "HTTP
        // 404".
        if (details == null || !details.HasField("http-status-code"))
            return null;
        if (!details.GetUint("http-status-code", out var statusCode) || statusCode == 0)
            return null;
        var text = exc.Message?.Trim().TrimEnd('.');
        return string.IsNullOrEmpty(text) ? $"HTTP {statusCode}" : $"HTTP {statusCode} — {text}";
    }

    private void OnBusMessage(object o, MessageArgs args)
    {
        if (_playback.IsDisposed)
            return;

        using var msg = args.Message;
        switch (msg.Type)
        {
            case MessageType.Error:
                msg.ParseError(out var exc, out var debug);
                var details = msg.ParseErrorDetails();
                var debugText = debug ?? "none";

                var errorSrc = Marshal.ReadIntPtr(((Opaque) msg).Handle, 80);
                var errorSrcName = GstHelper.GetElementName(errorSrc);
                // Source name, message, debug text and details are joined into one string, so an
                // encoder type named only in the debug text still reaches NoteRuntimeFailure's
                // marker match.
                string message = $"{errorSrcName}:{exc.Message}, " +
                                 $"debug info: {debugText}, timestamp: {args.Message.Timestamp} " +
                                 $"details: {details}";
                EncoderFactory.NoteRuntimeFailure(message); // narrows to session-setup failures itself
                _eventSource.NotifyError(message, null, BuildHttpErrorMessage(exc, details));
                break;
            case MessageType.Warning:
                GstNativeMethods.gst_message_parse_warning(msg.Handle, out var warningPtr, out var debugPtr);
                var warning = GstNativeMethods.TakeGErrorMessage(warningPtr);
                var warningDebug = GstNativeMethods.TakeUtf8String(debugPtr);
                _eventSource.Warning("Warning: {0} - {1}", warning ?? "unknown warning", warningDebug ?? "none");
                break;
            case MessageType.Eos:
                _eventSource.Warning("End-Of-Stream reached");
                _eventSource.NotifyEos();
                break;
            case MessageType.Latency:
                _eventSource.Debug("Latency changed (posted by {0}), recalculating", msg.Src?.Name ?? "?");
                _pipeline.RecalculateLatency();
                break;
            case MessageType.StateChanged:
                // Only messages whose pointer matches the pipeline itself are reported, so child
                // element transitions are skipped.
                if (Marshal.ReadIntPtr(((Opaque) msg).Handle, 80) != _pipeline.Handle)
                    break;
                msg.ParseStateChanged(out var oldState, out var newState, out var pendingState);
                _eventSource.NotifyStateChanged(oldState, newState, pendingState);
                _eventSource.Debug("Pipeline state changed: {0} -> {1}, pending {2}", Element.StateGetName(oldState), Element.StateGetName(newState), Element.StateGetName(pendingState));
                break;
            case MessageType.Buffering:
                var percent = msg.ParseBuffering();
                // Once the pipeline's handle is zero, the percentage is neither logged nor
                // forwarded.
                if (_pipeline.Handle == IntPtr.Zero)
                    break;
                LogBuffering(msg, percent);
                _eventSource.NotifyBuffering(percent);
                break;
            case MessageType.Progress:
                // Progress, reset-time and QoS messages are parsed and their values discarded.
                msg.ParseProgress(out var progressType, out var progressCode, out var progressText);
                break;
            case MessageType.AsyncDone:
                _eventSource.NotifyAsyncDone();
                break;
            case MessageType.ResetTime:
                msg.ParseResetTime();
                break;
            case MessageType.Qos:
                msg.ParseQos(out var live, out var runningTime, out var streamTime, out var timestamp, out var duration);
                break;
            case MessageType.Tag:
                // Tag lists and stream collections are parsed only to be disposed.
                var tagList = msg.ParseTag();
                if (tagList == null)
                    break;
                tagList.Dispose();
                break;
            case MessageType.ClockLost:
                _eventSource.Info("Clock lost, pausing and resuming pipeline to recover");
                if (_pipeline.Handle == IntPtr.Zero)
                    break;
                // Pausing and resuming makes the pipeline select a new clock, the usual recovery
                // after a lost clock.
                _pipeline.SetState(State.Paused);
                _pipeline.SetState(State.Playing);
                break;
            case MessageType.StreamCollection:
                var collection = msg.ParseStreamCollection();
                if (collection == null)
                    break;
                collection.Dispose();
                break;
            case MessageType.StreamsSelected:
                var selectedCollection = msg.ParseStreamsSelected();
                if (selectedCollection == null)
                    break;
                selectedCollection.Dispose();
                break;
            case MessageType.SegmentDone:
                _eventSource.NotifySegmentDone();
                break;
            // Routine messages that need no handling.
            case MessageType.NewClock:
            case MessageType.StreamStatus:
            case MessageType.Element:
            case MessageType.DurationChanged:
            case MessageType.StreamStart:
            case MessageType.NeedContext:
            case MessageType.HaveContext:
                break;
            default:
                // Any other type is logged at Info and otherwise ignored.
                _eventSource.Info("Unexpected message received:" + msg.Type);
                break;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Teardown reverses the constructor: the watch and sync emission go first, then the
        // handlers, then the bus wrapper.
        _bus.RemoveSignalWatch();
        _bus.DisableSyncMessageEmission();
        _bus.Message -= OnBusMessage;
        _bus.SyncMessage -= OnSyncMessage;
        _bus.Dispose();
    }
}
