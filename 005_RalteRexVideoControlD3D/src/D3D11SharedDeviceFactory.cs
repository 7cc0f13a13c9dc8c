namespace RalteRex.VideoControl.D3D;

using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;

/// <summary>
/// Declares no members. Controls receive their D3D11SharedDevice through the constructor.
/// </summary>
internal class D3D11SharedDeviceFactory
{
}
