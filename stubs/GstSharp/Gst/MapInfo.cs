// Replaces gstreamer-sharp's Gst.MapInfo: a GstMapInfo (same layout) filled by Buffer.Map.
using System.Runtime.InteropServices;

namespace Gst;

[StructLayout(LayoutKind.Sequential)]
public struct MapInfo
{
    private IntPtr _memory;
    private MapFlags _flags;
    private IntPtr _data;
    private nuint _size;
    private nuint _maxSize;
    private IntPtr _user0, _user1, _user2, _user3, _reserved0, _reserved1, _reserved2, _reserved3;

    public IntPtr DataPtr => _data;

    public ulong Size => _size;
}
