using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Remote;

/// Uniform detection box as the webserver consumes it (DTO, not the inference engine's type).
public sealed record RemoteBox(
    float X, float Y, float Width, float Height, string Label, float Confidence, int TrackId, bool Active);

/// One inference result (possibly empty/idle), tagged with the source layer.
public sealed record RemoteDetections(
    int Layer, ulong? FramePts, IReadOnlyList<RemoteBox> Boxes);

/// A leased, cross-process proxy for a local camera. <see cref="Tap" /> carries the live
/// encoded stream; <see cref="SubscribeDetections" /> (optional) attaches a per-subscriber
/// detection consumer (used when the proxy requests an inference branch). The webserver
/// owns and disposes this lease; disposal releases the remote control.
public sealed class RemoteCameraLease : IAsyncDisposable
{
    private readonly Func<ValueTask> _release;
    private readonly Func<Action<RemoteDetections>, IDisposable>? _subscribeDetections;
    /// <summary>
    /// Zero until first disposal, then one.
    /// </summary>
    private int _released;

    public RemoteCameraLease(EncodedVideoTap tap, Func<ValueTask> release,
        Func<Action<RemoteDetections>, IDisposable>? subscribeDetections = null)
    {
        _release = release;
        _subscribeDetections = subscribeDetections;
        Tap = tap;
    }

    public EncodedVideoTap Tap { get; }

    /// <summary>
    /// Returns null when the lease was built without a detection subscriber, so callers must handle
    /// null; disposing the returned handle ends that one subscription.
    /// </summary>
    public IDisposable? SubscribeDetections(Action<RemoteDetections> onResult)
        => _subscribeDetections?.Invoke(onResult);

    public ValueTask DisposeAsync()
    {
        // Exchange makes release run at most once, even when several threads dispose concurrently;
        // later calls return a completed task without invoking the release delegate.
        if (Interlocked.Exchange(ref _released, 1) != 0) return ValueTask.CompletedTask;
        return _release();
    }
}
