/*
 * Chooses the video view provider once, from the configured rendering model.
 */
using RalteRex.Gstreamer;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Video.Software;
using RalteRex.VideoControl.D3D;

namespace RalteRex.Gui.LiveCamera;

public class VideoViewProviderFactory
{
    private readonly IVideoViewProvider _provider;

    public VideoViewProviderFactory(ConfigService configService)
    {
        // Hardware selects D3D11 and any other value selects software. Later config changes do not
        // replace this provider.
        _provider = configService.Config.VideoRenderingModel switch
        {
            VideoRenderingModel.Hardware => new D3d11VideoViewProvider(),
            _ => new SoftwareVideoViewProvider()
        };
    }

    public IVideoViewProvider Provider => _provider;
}
