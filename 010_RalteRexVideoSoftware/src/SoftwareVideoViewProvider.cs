/*
 * Creates a SoftwareVideoControl for each requested view and passes the camera model on unchecked;
 * ApplyContext does nothing.
 */
using RalteRex.Common.Models;
using RalteRex.Gstreamer;

namespace RalteRex.Video.Software;

public class SoftwareVideoViewProvider : IVideoViewProvider
{
    public IVideoView CreateVideoView(ILiveCameraModel? cameraModel, IVideoControlSource videoControlSource)
    {
        return new SoftwareVideoControl(cameraModel!, videoControlSource);
    }

    public void ApplyContext(nint elementHandle, string elementName)
    {
    }
}
