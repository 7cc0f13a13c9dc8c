/*
 * Declares calls into the GStreamer Direct3D 11 library that inspect a native GstMemory pointer.
 * They report whether it is Direct3D 11 memory and, if so, its texture handle, shared NT handle,
 * texture description, subresource index and native type.
 */
using System;
using System.Runtime.InteropServices;

namespace RalteRex.Gstreamer.Helpers;

public static class GstD3D11Native
{
    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_is_d3d11_memory", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool IsD3D11Memory(IntPtr mem);

    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_d3d11_memory_get_resource_handle", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr GetTextureHandle(IntPtr mem);

    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_d3d11_memory_get_nt_handle", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool TryGetNtHandle(IntPtr mem, out IntPtr handle);

    /// <summary>
    /// Folds the native success flag into the return value, giving IntPtr.Zero whenever the export
    /// reports no handle.
    /// </summary>
    public static IntPtr GetNtHandle(IntPtr mem) =>
        TryGetNtHandle(mem, out var handle) ? handle : IntPtr.Zero;

    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_d3d11_memory_get_texture_desc", CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetTextureDesc(IntPtr mem, out Texture2DDesc desc);

    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_d3d11_memory_get_subresource_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetSubresourceIndex(IntPtr mem);

    [DllImport("gstd3d11-1.0-0.dll", EntryPoint = "gst_d3d11_memory_get_native_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetNativeType(IntPtr mem);

    /// <summary>
    /// Fields are marshalled in declaration order and mirror D3D11_TEXTURE2D_DESC, with its
    /// SampleDesc count and quality flattened into two fields; reordering them breaks
    /// GetTextureDesc.
    /// </summary>
    public struct Texture2DDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format;
        public uint SampleCount, SampleQuality;
        public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }
}
