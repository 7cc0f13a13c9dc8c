using RalteRex.Common.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Services;

namespace RalteRex.Gui.LiveCamera;

/// <summary>
/// Resolves the effective detection-box look: the camera's own override when present,
/// otherwise the global default. Whenever either configuration is saved, every open
/// detection overlay restyles through <see cref="Changed"/>.
/// </summary>
public class DetectionStyleService
{
    private readonly ConfigService _configService;
    private readonly CameraConfigService _cameraConfigService;
    private readonly CameraListProvider _cameraListProvider;

    public DetectionStyleService(
        ConfigService configService,
        CameraConfigService cameraConfigService,
        CameraListProvider cameraListProvider)
    {
        _configService = configService;
        _cameraConfigService = cameraConfigService;
        _cameraListProvider = cameraListProvider;

        // Built-in settings (the global style) and added/edited cameras (overrides) both
        // feed Resolve(); refresh every overlay when either one changes.
        _configService.ConfigUpdated += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _cameraConfigService.ConfigUpdated += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    public DetectionBoxStyle Default => _configService.Config.DetectionBoxStyle;

    /// <summary>
    /// A camera override wins over the global default; Guid.Empty always resolves to the default.
    /// </summary>
    public DetectionBoxStyle Resolve(Guid cameraId)
        => GetOverride(cameraId) ?? Default;

    public DetectionBoxStyle? GetOverride(Guid cameraId)
    {
        if (cameraId == Guid.Empty)
            return null;
        // A camera that is missing, or has no override, returns null, so the default is used.
        return _cameraConfigService.Config.Cameras.FirstOrDefault(c => c.Id == cameraId)
            ?.DetectionBoxStyle;
    }

    public void SaveDefault(DetectionBoxStyle style)
        => _configService.Save(_configService.Config with { DetectionBoxStyle = style });

    public void SaveOverride(Guid cameraId, DetectionBoxStyle style)
    {
        // Unknown or empty camera ids are ignored silently, and nothing is saved.
        if (cameraId == Guid.Empty) return;
        var cam = _cameraListProvider.AvailableCameras.FirstOrDefault(c => c.Id == cameraId);
        if (cam is null) return;
        cam.DetectionBoxStyle = style;
        // The override is saved through the camera list provider rather than by editing the camera
        // config directly.
        _cameraListProvider.UpdateCamera(cam);
    }
}
