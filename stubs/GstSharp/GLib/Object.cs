// Replaces gstreamer-sharp's GLib.Object: a managed wrapper owning one reference to a GObject. The
// same wrapper comes back for the same native object while it is alive; Dispose drops the
// reference and zeroes Handle. Typed signals are connected through SignalClosure.
using System.Runtime.InteropServices;
using static GLib.GLibNative;

namespace GLib;

public class Object : IDisposable
{
    private static readonly object s_lock = new();
    private static readonly Dictionary<IntPtr, WeakReference<Object>> s_wrappers = new();

    // Managed wrapper per GType name; the nearest registered ancestor wins.
    private static readonly Dictionary<string, Func<IntPtr, Object>> s_types = new()
    {
        ["GstPipeline"] = h => new Gst.Pipeline(h),
        ["GstBin"] = h => new Gst.Bin(h),
        ["GstAppSink"] = h => new Gst.App.AppSink(h),
        ["GstBaseSink"] = h => new Gst.Base.BaseSink(h),
        ["GstElement"] = h => new Gst.Element(h),
        ["GstGhostPad"] = h => new Gst.GhostPad(h),
        ["GstPad"] = h => new Gst.Pad(h),
        ["GstPadTemplate"] = h => new Gst.PadTemplate(h),
        ["GstBus"] = h => new Gst.Bus(h),
        ["GstElementFactory"] = h => new Gst.ElementFactory(h),
        ["GstDevice"] = h => new Gst.Device(h),
        ["GstDeviceMonitor"] = h => new Gst.DeviceMonitor(h),
        ["GstSystemClock"] = h => new Gst.SystemClock(h),
        ["GstClock"] = h => new Gst.Clock(h),
        ["GstStreamCollection"] = h => new Gst.StreamCollection(h),
        ["GstObject"] = h => new Gst.Object(h),
    };

    private readonly Dictionary<string, (Delegate Handlers, ulong Id)> _signals = new();

    // Takes over one reference to raw; a floating reference is sunk.
    public Object(IntPtr raw)
    {
        if (raw != IntPtr.Zero && g_object_is_floating(raw))
            g_object_ref_sink(raw);
        Handle = raw;
        if (raw != IntPtr.Zero)
            lock (s_lock)
                s_wrappers[raw] = new WeakReference<Object>(this);
    }

    ~Object() => Release();

    public IntPtr Handle { get; private set; }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        IntPtr handle;
        lock (s_lock)
        {
            handle = Handle;
            if (handle == IntPtr.Zero)
                return;
            Handle = IntPtr.Zero;
            if (s_wrappers.TryGetValue(handle, out var weak) && (!weak.TryGetTarget(out var target) || target == this))
                s_wrappers.Remove(handle);
        }
        g_object_unref(handle);
    }

    public static Object? GetObject(IntPtr o) => GetObject(o, false);

    // The wrapper of o; owned says the caller hands over a reference of its own.
    public static Object? GetObject(IntPtr o, bool owned)
    {
        if (o == IntPtr.Zero)
            return null;
        lock (s_lock)
        {
            if (s_wrappers.TryGetValue(o, out var weak) && weak.TryGetTarget(out var existing) && existing.Handle == o)
            {
                if (owned)
                    g_object_unref(o);
                return existing;
            }

            // A borrowed floating object stays floating for whoever owns that reference.
            var floating = !owned && g_object_is_floating(o);
            if (!owned)
                g_object_ref(o);
            var wrapper = Create(o);
            if (floating)
                g_object_force_floating(o);
            return wrapper;
        }
    }

    private static Object Create(IntPtr o)
    {
        for (var type = TypeOfInstance(o); type != IntPtr.Zero; type = g_type_parent(type))
            if (s_types.TryGetValue(TypeName(type), out var make))
                return make(o);
        return new Object(o);
    }

    public Value GetProperty(string name)
    {
        var type = PropertyType(name) ?? throw new ArgumentException($"{TypeName(TypeOfInstance(Handle))} has no property '{name}'");
        return Value.WithGValue(type, gvalue =>
        {
            g_object_get_property(Handle, name, gvalue);
            return new Value(Value.ToManaged(gvalue));
        });
    }

    // Sets a property through a GValue of its own type. As with g_object_set in C, a property the
    // object does not have gives a GLib warning, not an error.
    internal void SetProperty(string name, object? val)
    {
        var type = PropertyType(name);
        if (type == null)
        {
            Warn($"{TypeName(TypeOfInstance(Handle))} has no property named '{name}'; not set");
            return;
        }
        Value.WithGValue(type.Value, gvalue =>
        {
            Value.Set(gvalue, val);
            g_object_set_property(Handle, name, gvalue);
            return 0;
        });
    }

    private IntPtr? PropertyType(string name)
    {
        if (Handle == IntPtr.Zero)
            throw new ObjectDisposedException(GetType().Name);
        var spec = g_object_class_find_property(Marshal.ReadIntPtr(Handle), name);
        // GParamSpec { GTypeInstance; const gchar *name; GParamFlags flags; GType value_type; ... }
        return spec == IntPtr.Zero ? null : Marshal.ReadIntPtr(spec, 3 * IntPtr.Size);
    }

    // Connects the native signal with the first handler; invoke raises the combined handlers and
    // returns the signal's return value.
    protected void AddSignal(string name, Delegate handler, Func<Delegate, object?[], object?> invoke)
    {
        lock (_signals)
        {
            if (_signals.TryGetValue(name, out var entry))
            {
                _signals[name] = (Delegate.Combine(entry.Handlers, handler)!, entry.Id);
                return;
            }
            var id = SignalClosure.Connect(Handle, name, args =>
            {
                Delegate? handlers;
                lock (_signals)
                    handlers = _signals.TryGetValue(name, out var current) ? current.Handlers : null;
                return handlers == null ? null : invoke(handlers, args);
            });
            _signals[name] = (handler, id);
        }
    }

    protected void RemoveSignal(string name, Delegate handler)
    {
        lock (_signals)
        {
            if (!_signals.TryGetValue(name, out var entry))
                return;
            var rest = Delegate.Remove(entry.Handlers, handler);
            if (rest != null)
            {
                _signals[name] = (rest, entry.Id);
                return;
            }
            _signals.Remove(name);
            if (Handle != IntPtr.Zero)
                g_signal_handler_disconnect(Handle, entry.Id);
        }
    }
}
