/*
 * Persists the camera list in cameras.json through ConfigServiceBase, with a correction hook that
 * fills missing zone lists and resets undefined detection-box shapes, and an empty list as the
 * default.
 */
using System;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Common;
using RalteRex.Common.Configuration;

namespace RalteRex.Gui.Configuration.Services;

public class CameraConfigService : ConfigServiceBase<CameraListConfig>
{
    protected override string ConfigFileName => "cameras.json";

    public CameraConfigService()
        : base(true)
    {
    }

    protected override void EnsureConfigIsCorrect(CameraListConfig config)
    {
        foreach (var cameraConfig in config.Cameras)
        {
            // A null Zones list becomes empty so later code can iterate it.
            cameraConfig.Zones ??= new();

            var detectionBoxStyle = cameraConfig.DetectionBoxStyle;
            // A shape number outside DetectionBoxShape's defined values is reset to Rectangle; a
            // null style stays null.
            if (detectionBoxStyle is not null && !Enum.IsDefined(detectionBoxStyle.Shape))
            {
                detectionBoxStyle.Shape = DetectionBoxShape.Rectangle;
            }
        }
    }

    protected override CameraListConfig GetDefaultConfig()
    {
        return new CameraListConfig();
    }
}
