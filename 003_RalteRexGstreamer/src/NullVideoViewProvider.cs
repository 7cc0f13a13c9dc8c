using RalteRex.Common.Models;

namespace RalteRex.Gstreamer;

/// <summary>
/// The view provider of playbacks that show no video (sound, clip export): it applies no context
/// and makes no views.
/// </summary>
public class NullVideoViewProvider : IVideoViewProvider
{
    public void ApplyContext(nint elementHandle, string elementName)
    {
    }

    public IVideoView CreateVideoView(ILiveCameraModel cameraModel, IVideoControlSource videoControlSource) =>
        throw new NotSupportedException("This playback has no video views");
}
