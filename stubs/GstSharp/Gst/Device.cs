// Replaces gstreamer-sharp's Gst.Device and Gst.DeviceMonitor.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

/// <summary>
/// Unlike gstreamer-sharp's Device, this one has no CreateElement method.
/// </summary>
public class Device : Object
{
    public Device(IntPtr raw) : base(raw) { }

    public Caps? Caps => Gst.Caps.Wrap(gst_device_get_caps(Handle), true);

    public string? DisplayName => GLib.GLibNative.TakeString(gst_device_get_display_name(Handle));

    public Structure? Properties
    {
        get
        {
            var properties = gst_device_get_properties(Handle);
            return properties == IntPtr.Zero ? null : new Structure(properties, true, null);
        }
    }
}

public class DeviceMonitor : Object
{
    public DeviceMonitor(IntPtr raw) : base(raw) { }

    public DeviceMonitor() : this(gst_device_monitor_new()) { }

    public uint AddFilter(string? classes, Caps? caps) => gst_device_monitor_add_filter(Handle, classes, caps?.Handle ?? IntPtr.Zero);

    public bool Start() => gst_device_monitor_start(Handle);

    public void Stop() => gst_device_monitor_stop(Handle);

    public Device[] Devices
    {
        get
        {
            // A GList (data, next, prev) of full references.
            var devices = new List<Device>();
            var list = gst_device_monitor_get_devices(Handle);
            for (var node = list; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node, IntPtr.Size))
                devices.Add((Device)GetObject(Marshal.ReadIntPtr(node), true)!);
            GLib.GLibNative.g_list_free(list);
            return [.. devices];
        }
    }
}
