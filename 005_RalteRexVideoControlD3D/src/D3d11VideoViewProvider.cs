/*
 * Creates one shared D3D11 device when constructed and wraps its native pointer as a GStreamer
 * D3D11 device. ApplyContext places that device on pipeline elements, so GStreamer works on the
 * same device that renders. Every video view receives the same shared device.
 */
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Common.Models;
using NLog;
using System;
using System.Reactive.Linq;

namespace RalteRex.VideoControl.D3D;

public class D3d11VideoViewProvider : IVideoViewProvider
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    
    private D3D11SharedDevice _d3dDevice;
    private IntPtr _gstD3dDevice;

    public unsafe D3d11VideoViewProvider()
    {
        _logger.Info("Creating D3D11Device...");
        _d3dDevice = D3D11SharedDeviceFactory.CreateD3dDevice();
        _logger.Info("Created D3D11Device: {0}", _d3dDevice.Description);

        // Wraps the existing native device instead of creating a new one, so the GStreamer
        // textures and the renderer share one device.
        _gstD3dDevice = GstNativeMethods.gst_d3d11_device_new_wrapped((IntPtr)_d3dDevice.Device.Handle);
    }
            

    public void ApplyContext(IntPtr elementHandle, string elementName)
    {
        var context = GstNativeMethods.gst_d3d11_context_new(_gstD3dDevice);
        // If the context cannot be created, the element is left unchanged.
        if (context == IntPtr.Zero)
        {
            return;
        }
        GstNativeMethods.gst_element_set_context(elementHandle, context);
        // The element keeps its own reference to the context, so this one is dropped right away.
        GstNativeMethods.gst_context_unref(context);
    }

    public IVideoView CreateVideoView(ILiveCameraModel cameraModel, IVideoControlSource videoControlSource)
    {
        return new D3D11VideoControl(_d3dDevice, cameraModel, videoControlSource);
    }
}
