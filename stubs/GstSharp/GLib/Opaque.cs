// Replaces gstreamer-sharp's GLib.Opaque: a managed wrapper of a non-GObject native value. A wrapper
// that owns a reference releases it on Dispose (Handle is zeroed) or when it is collected.
namespace GLib;

public class Opaque : IDisposable
{
    private readonly bool _owned;
    private IntPtr _handle;

    // owned: the wrapper holds a reference, taken here when takeRef (else handed over by the caller).
    protected Opaque(IntPtr raw, bool owned, bool takeRef)
    {
        _handle = raw;
        _owned = owned && raw != IntPtr.Zero;
        if (_owned && takeRef)
            Ref(raw);
    }

    ~Opaque() => Release();

    public IntPtr Handle => _handle;

    protected virtual void Ref(IntPtr raw) { }

    protected virtual void Unref(IntPtr raw) { }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
        if (_owned && handle != IntPtr.Zero)
            Unref(handle);
    }
}
