/*
 * Resolves how video fits its view. A camera's own setting takes precedence, and the global
 * configuration supplies the default. Updates from either config service are re-raised as a single
 * Changed event.
 */
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Services;

namespace RalteRex.Gui.LiveCamera;

public class VideoFitService
{
    private readonly ConfigService _configService;
    private readonly CameraConfigService _cameraConfigService;
    private readonly CameraListProvider _cameraListProvider;

    public VideoFitService(ConfigService configService, CameraConfigService cameraConfigService,
        CameraListProvider cameraListProvider)
    {
        _configService = configService;
        _cameraConfigService = cameraConfigService;
        _cameraListProvider = cameraListProvider;

        // Both subscriptions forward with this service as the sender, so listeners re-resolve
        // regardless of which config changed.
        _configService.ConfigUpdated += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _cameraConfigService.ConfigUpdated += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    public VideoFitMode Default => _configService.Config.VideoFitMode;

    /// <summary>
    /// For example, a camera whose stored VideoFitMode is null resolves to Default.
    /// </summary>
    public VideoFitMode Resolve(Guid cameraId) => GetOverride(cameraId) ?? Default;

    public VideoFitMode? GetOverride(Guid cameraId)
    {
        // Guid.Empty, as used by file playback, never has an override.
        if (cameraId == Guid.Empty)
        {
            return null;
        }

        return _cameraConfigService.Config.Cameras.FirstOrDefault(c => c.Id == cameraId)?.VideoFitMode;
    }

    public void SaveDefault(VideoFitMode mode)
    {
        _configService.Save(_configService.Config with { VideoFitMode = mode });
    }

    public void SaveOverride(Guid cameraId, VideoFitMode? mode)
    {
        // Overrides are written through the camera list provider, and an unknown id is silently
        // ignored. Passing null clears the override, so Resolve returns Default again.
        var camera = _cameraListProvider.AvailableCameras.FirstOrDefault(c => c.Id == cameraId);
        if (camera == null)
        {
            return;
        }

        camera.VideoFitMode = mode;
        _cameraListProvider.UpdateCamera(camera);
    }
}
