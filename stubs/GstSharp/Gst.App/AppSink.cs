// Replaces gstreamer-sharp's Gst.App.AppSink and its NewSample / NewPreroll signals (emitted on the
// streaming thread once EmitSignals is set).
using static Gst.GstNative;

namespace Gst.App;

public delegate void NewSampleHandler(object o, NewSampleArgs args);

public delegate void NewPrerollHandler(object o, NewPrerollArgs args);

public class NewSampleArgs : GLib.SignalArgs;

public class NewPrerollArgs : GLib.SignalArgs;

/// <summary>
/// Only some of gstreamer-sharp's AppSink members are here; TryPullSample and the Eos property, for
/// example, are not.
/// </summary>
public class AppSink : Base.BaseSink
{
    public AppSink(IntPtr raw) : base(raw) { }

    // The handler's RetVal (a GstFlowReturn) is returned to the sink; unset means GST_FLOW_OK.
    public event NewSampleHandler NewSample
    {
        add => AddSignal("new-sample", value, (d, a) => { var args = new NewSampleArgs { Args = a }; ((NewSampleHandler)d)(this, args); return args.RetVal; });
        remove => RemoveSignal("new-sample", value);
    }

    public event NewPrerollHandler NewPreroll
    {
        add => AddSignal("new-preroll", value, (d, a) => { var args = new NewPrerollArgs { Args = a }; ((NewPrerollHandler)d)(this, args); return args.RetVal; });
        remove => RemoveSignal("new-preroll", value);
    }

    public Sample? PullSample() => Sample.Wrap(gst_app_sink_pull_sample(Handle), true);

    public Sample? PullPreroll() => Sample.Wrap(gst_app_sink_pull_preroll(Handle), true);

    public Caps? Caps { get => (Caps?)this["caps"]; set => this["caps"] = value; }

    public bool Drop { get => (bool)this["drop"]!; set => this["drop"] = value; }

    public uint MaxBuffers { get => (uint)this["max-buffers"]!; set => this["max-buffers"] = value; }

    public bool EmitSignals { get => (bool)this["emit-signals"]!; set => this["emit-signals"] = value; }
}
