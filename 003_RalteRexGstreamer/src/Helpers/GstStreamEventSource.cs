using GLib;
using Gst;
using RalteRex.Common.Plugin;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// The events of one stream: its log lines (OnLog) and what its pipeline reports (errors, end of
/// stream, state changes, frames...). A capture keeps one source across the playbacks it swaps.
/// </summary>
public class GstStreamEventSource : IResolverLog
{
    public event EventHandler<GstLogEvent>? OnLog;

    /// <summary>
    /// A pipeline error: its message, the exception behind it if any, and a short text for the
    /// user when one is known.
    /// </summary>
    public event EventHandler<(string Message, Exception? Exception, string? UserMessage)>? OnError;

    public event EventHandler? OnEos;

    public event EventHandler<GstStateChangeArgs>? OnStateChanged;

    public event EventHandler<int>? OnBuffering;

    public event EventHandler? OnAsyncDone;

    public event EventHandler? OnSegmentDone;

    public event EventHandler? OnFrameReceived;

    public event EventHandler? OnVideoTeeCreated;

    public event EventHandler<PlaybackCapabilities>? OnCapabilitiesChanged;

    public void Debug(string fmt, params object?[] args) => Log(LogLevelFlags.Debug, null, fmt, args);

    public void Info(string fmt, params object?[] args) => Log(LogLevelFlags.Info, null, fmt, args);

    public void Warning(string fmt, params object?[] args) => Log(LogLevelFlags.Warning, null, fmt, args);

    public void Error(string fmt, params object?[] args) => Log(LogLevelFlags.Error, null, fmt, args);

    public void Error(Exception exception, string fmt, params object?[] args) => Log(LogLevelFlags.Error, exception, fmt, args);

    private void Log(LogLevelFlags level, Exception? exception, string fmt, object?[] args) =>
        OnLog?.Invoke(this, new GstLogEvent(level, args.Length == 0 ? fmt : string.Format(fmt, args), exception));

    public void NotifyError(string message, Exception? exception = null, string? userMessage = null) =>
        OnError?.Invoke(this, (message, exception, userMessage));

    public void NotifyEos() => OnEos?.Invoke(this, EventArgs.Empty);

    public void NotifyStateChanged(State oldState, State newState, State pendingState) =>
        OnStateChanged?.Invoke(this, new GstStateChangeArgs(oldState, newState, pendingState));

    public void NotifyBuffering(int percent) => OnBuffering?.Invoke(this, percent);

    public void NotifyAsyncDone() => OnAsyncDone?.Invoke(this, EventArgs.Empty);

    public void NotifySegmentDone() => OnSegmentDone?.Invoke(this, EventArgs.Empty);

    public void NotifyFrameReceived() => OnFrameReceived?.Invoke(this, EventArgs.Empty);

    public void NotifyVideoTeeCreated() => OnVideoTeeCreated?.Invoke(this, EventArgs.Empty);

    public void NotifyCapabilitiesChanged(PlaybackCapabilities capabilities) => OnCapabilitiesChanged?.Invoke(this, capabilities);
}
