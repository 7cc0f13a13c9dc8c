/*
 * Describes a swapchain image with a pixel size, a task for its most recent present, and
 * begin-draw and present steps.
 */
using Avalonia;
using System;
using System.Threading.Tasks;

namespace RalteRex.VideoControl.D3D;

internal interface ISwapchainImage : IAsyncDisposable
{
    PixelSize Size { get; }
    Task LastPresent { get; }

    void BeginDraw();
    void Present();
}
