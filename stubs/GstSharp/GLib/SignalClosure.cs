// Replaces gstreamer-sharp's signal closures: one GClosure per connected handler whose marshaller
// turns the GValue arguments into managed values. Signals arrive on any thread (often GStreamer
// streaming threads); an exception from a handler goes to ExceptionManager.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using static GLib.GLibNative;

namespace GLib;

internal static class SignalClosure
{
    private static readonly ConcurrentDictionary<IntPtr, Func<object?[], object?>> s_handlers = new();
    private static readonly ClosureMarshal s_marshal = Marshal;
    private static readonly ClosureNotify s_finalize = (data, closure) => s_handlers.TryRemove(closure, out var _);

    // Connects handler (given the signal's arguments after the instance; returns the return value).
    public static ulong Connect(IntPtr instance, string signal, Func<object?[], object?> handler)
    {
        // sizeof(GClosure): a 32-bit bitfield word and three pointers.
        var closure = g_closure_new_simple((uint)(4 * IntPtr.Size), IntPtr.Zero);
        s_handlers[closure] = handler;
        g_closure_set_marshal(closure, s_marshal);
        g_closure_add_finalize_notifier(closure, IntPtr.Zero, s_finalize);
        var id = g_signal_connect_closure(instance, signal, closure, false);
        if (id == 0)
            throw new ArgumentException($"{TypeName(TypeOfInstance(instance))} has no signal '{signal}'");
        return id;
    }

    private static void Marshal(IntPtr closure, IntPtr returnValue, uint nParams, IntPtr paramValues,
        IntPtr invocationHint, IntPtr marshalData)
    {
        try
        {
            if (!s_handlers.TryGetValue(closure, out var handler))
                return;
            var args = new object?[Math.Max(0, (int)nParams - 1)];
            for (var i = 0; i < args.Length; i++)
                args[i] = Value.ToManaged(paramValues + (i + 1) * GValueSize);
            var result = handler(args);
            if (result != null && returnValue != IntPtr.Zero && System.Runtime.InteropServices.Marshal.ReadIntPtr(returnValue) != IntPtr.Zero)
                Value.Set(returnValue, result);
        }
        catch (Exception e)
        {
            ExceptionManager.RaiseUnhandledException(e, false);
        }
    }
}
