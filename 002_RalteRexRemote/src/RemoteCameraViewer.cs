using System;

namespace RalteRex.Remote;

/// <summary>
/// One viewer of a camera.
/// </summary>
public sealed record RemoteCameraViewer(Guid CameraId, string DeviceName, bool Live);
