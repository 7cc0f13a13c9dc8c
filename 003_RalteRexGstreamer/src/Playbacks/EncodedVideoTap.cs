using System.Runtime.InteropServices;
using Gst;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// A camera's encoded video stream for consumers outside the pipeline (remote viewing). It outlives
/// the playbacks it is handed to: each attaches the pad its encoded stream passes (Attach) and
/// detaches it when it goes; subscribers stay. With <see cref="KeepRecentGop"/> the buffers since
/// the latest keyframe are held, so a new subscriber can start decoding at once.
/// </summary>
public sealed class EncodedVideoTap
{
    /// <summary>Upper bound on the held GOP, so a stream without keyframes cannot grow it forever.</summary>
    private const int MaxGopBuffers = 600;

    private static readonly GstNativeMethods.PadProbeDelegate ProbeCallback = OnProbe;
    private static readonly GstNativeMethods.DestroyNotifyDelegate FreeHandle = data => GCHandle.FromIntPtr(data).Free();

    private readonly object _lock = new();
    private readonly List<IEncodedVideoSubscriber> _subscribers = [];
    private readonly List<IntPtr> _gop = [];
    private IntPtr _pad;
    private ulong _probeId;
    private object? _owner;
    private IntPtr _caps;

    public static bool KeepRecentGop { get; set; }

    public bool IsAttached
    {
        get
        {
            lock (_lock)
                return _pad != IntPtr.Zero;
        }
    }

    /// <summary>
    /// Taps the pad (a native GstPad, referenced here) for <paramref name="owner"/>, replacing any
    /// pad attached before.
    /// </summary>
    public void Attach(IntPtr padHandle, object owner)
    {
        lock (_lock)
        {
            DetachLocked();
            _pad = GstNativeMethods.gst_object_ref(padHandle);
            _owner = owner;
            SetCapsLocked(GstNativeMethods.gst_pad_get_current_caps(_pad));
            _probeId = GstNativeMethods.gst_pad_add_probe(_pad, PadProbeType.Buffer | PadProbeType.EventDownstream,
                ProbeCallback, GCHandle.ToIntPtr(GCHandle.Alloc(this)), FreeHandle);
        }
    }

    /// <summary>Detaches the pad if <paramref name="owner"/> attached it.</summary>
    public void Detach(object owner)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_owner, owner))
                DetachLocked();
        }
    }

    public IDisposable Subscribe(IEncodedVideoSubscriber subscriber)
    {
        lock (_lock)
        {
            _subscribers.Add(subscriber);
            if (_caps != IntPtr.Zero)
                subscriber.OnCaps(_caps);
            if (_gop.Count > 0)
                subscriber.OnRecentGop(_gop.ToArray());
        }
        return new Subscription(this, subscriber);
    }

    private void DetachLocked()
    {
        if (_pad == IntPtr.Zero)
            return;
        GstNativeMethods.gst_pad_remove_probe(_pad, _probeId);
        GstNativeMethods.gst_object_unref(_pad);
        _pad = IntPtr.Zero;
        _owner = null;
        ClearGopLocked();
    }

    private void SetCapsLocked(IntPtr caps)
    {
        if (_caps != IntPtr.Zero)
            GstNativeMethods.gst_mini_object_unref(_caps);
        _caps = caps;
    }

    private void ClearGopLocked()
    {
        foreach (var buffer in _gop)
            GstNativeMethods.gst_mini_object_unref(buffer);
        _gop.Clear();
    }

    private static PadProbeReturn OnProbe(IntPtr pad, IntPtr info, IntPtr data)
    {
        try
        {
            var tap = (EncodedVideoTap)GCHandle.FromIntPtr(data).Target!;
            var type = (PadProbeType)Marshal.ReadInt32(info);
            if (type.HasFlag(PadProbeType.Buffer))
                tap.OnBuffer(GstNativeMethods.gst_pad_probe_info_get_buffer(info));
            else
                tap.OnEvent(GstNativeMethods.gst_pad_probe_info_get_event(info));
        }
        catch (Exception e)
        {
            GLib.ExceptionManager.RaiseUnhandledException(e, false);
        }
        return PadProbeReturn.Ok;
    }

    private void OnEvent(IntPtr ev)
    {
        // GstEvent.type follows the 64-byte GstMiniObject.
        if (ev == IntPtr.Zero || Marshal.ReadInt32(ev, 64) != (int)EventType.Caps)
            return;

        GstNativeMethods.gst_event_parse_caps(ev, out var caps);
        IEncodedVideoSubscriber[] subscribers;
        lock (_lock)
        {
            SetCapsLocked(GstNativeMethods.gst_mini_object_ref(caps));
            subscribers = [.. _subscribers];
        }
        foreach (var subscriber in subscribers)
            subscriber.OnCaps(caps);
    }

    private void OnBuffer(IntPtr buffer)
    {
        if (buffer == IntPtr.Zero)
            return;

        IEncodedVideoSubscriber[] subscribers;
        lock (_lock)
        {
            if (!KeepRecentGop)
            {
                ClearGopLocked();
            }
            else
            {
                // GstMiniObject.flags at offset 16; no DELTA_UNIT means a keyframe starts a new GOP.
                var isKeyframe = ((BufferFlags)(uint)Marshal.ReadInt32(buffer, 16) & BufferFlags.DeltaUnit) == 0;
                if (isKeyframe || _gop.Count >= MaxGopBuffers)
                    ClearGopLocked();
                if (isKeyframe || _gop.Count > 0)
                    _gop.Add(GstNativeMethods.gst_mini_object_ref(buffer));
            }
            subscribers = [.. _subscribers];
        }
        foreach (var subscriber in subscribers)
            subscriber.OnBuffer(buffer);
    }

    private sealed class Subscription(EncodedVideoTap tap, IEncodedVideoSubscriber subscriber) : IDisposable
    {
        public void Dispose()
        {
            lock (tap._lock)
                tap._subscribers.Remove(subscriber);
        }
    }
}
