/*
 * Helpers that resolve camera-set and per-camera view settings from an AppConfig, throwing
 * InvalidOperationException when nothing resolves, and serialize the whole config to JSON with
 * default serializer options.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace RalteRex.Gui.Configuration;

public static class ConfigExtensions
{
    public static CameraGridItemConfig GetCameraViewSettings(this AppConfig settings, int viewIndex, int cameraIndex)
    {
        var camConfig = settings?.CameraSets?[viewIndex].Cameras?[cameraIndex];
        if (camConfig == null)
        {
            throw new InvalidOperationException();
        }

        return camConfig;
    }
    
    public static CameraSetConfig GetCurrentCameraSetSettings(this AppConfig settings)
    {
        var cameraViews = settings.CameraSets;
        // A selected Id that matches no set falls back to the first set, so a stale selection
        // still works; only a null or empty list throws.
        var currentCameraView = cameraViews?.FirstOrDefault(c => c.Id == settings.SelectedCameraSetId) ??
                                cameraViews?.FirstOrDefault();
        if (currentCameraView == null)
        {
            throw new InvalidOperationException("Failed to load current camera set");
        }

        return currentCameraView;
    }

    public static string ToJson(this AppConfig settings)
    {
        return JsonSerializer.Serialize(settings);
    }
}
