// Replaces gstreamer-sharp's Gst.Bus with its Message / SyncMessage signals. Message arrives on the
// GLib main loop once a signal watch is added; SyncMessage on the posting thread. GStreamer's
// "sync-message" signal returns nothing, so SyncMessageArgs.RetVal does not change delivery.
using static Gst.GstNative;

namespace Gst;

public delegate void MessageHandler(object o, MessageArgs args);

public delegate void SyncMessageHandler(object o, SyncMessageArgs args);

public class MessageArgs : GLib.SignalArgs
{
    public Message Message => (Message)Args[0]!;
}

public class SyncMessageArgs : GLib.SignalArgs
{
    public Message Message => (Message)Args[0]!;
}

public class Bus : Object
{
    public Bus(IntPtr raw) : base(raw) { }

    public event MessageHandler Message
    {
        add => AddSignal("message", value, (d, a) => { ((MessageHandler)d)(this, new MessageArgs { Args = a }); return null; });
        remove => RemoveSignal("message", value);
    }

    public event SyncMessageHandler SyncMessage
    {
        add => AddSignal("sync-message", value, (d, a) => { ((SyncMessageHandler)d)(this, new SyncMessageArgs { Args = a }); return null; });
        remove => RemoveSignal("sync-message", value);
    }

    public void AddSignalWatch() => gst_bus_add_signal_watch(Handle);

    public void RemoveSignalWatch() => gst_bus_remove_signal_watch(Handle);

    public void EnableSyncMessageEmission() => gst_bus_enable_sync_message_emission(Handle);

    public void DisableSyncMessageEmission() => gst_bus_disable_sync_message_emission(Handle);
}
