/*
 * Edits the camera list held by a configuration service, always through its Update callback. Each
 * edit finds a camera by Id. If no camera has that Id, the edit does nothing and raises no error.
 * Zones and detection areas are changed in place on the camera found, while camera-level edits
 * add, replace or remove whole CameraConfig entries. AvailableCameras reads the current list,
 * sorted by name.
 */
using RalteRex.Common.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;

namespace RalteRex.Gui.Services
{
    public class CameraListProvider(CameraConfigService cameraConfigService)
    {
        public void UpdateDetectionAreas(Guid cameraId, IReadOnlyList<CameraRect> detectionAreas)
        {
            cameraConfigService.Update(config =>
            {
                var thisCamera = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                if (thisCamera == null)
                {
                    return;
                }
                // Stores the given list reference itself and replaces any earlier areas
                // completely. It does not merge.
                thisCamera.DetectionAreas = detectionAreas;
            });
        }
        public void AddZone(Guid cameraId, CameraZone zone)
        {
            // A camera whose Zones is null gets an empty list first, so the first zone added never
            // fails.
            cameraConfigService.Update(config =>
            {
                var thisCamera = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                if (thisCamera == null)
                {
                    return;
                }
                (thisCamera.Zones ??= []).Add(zone);
            });
        }

        public void UpdateZone(Guid cameraId, CameraZone zone)
        {
            cameraConfigService.Update(config =>
            {
                var thisCamera = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                if (thisCamera == null)
                {
                    return;
                }
                // Acts as an upsert on zone Id. With zones [A, B] and an updated B, B is replaced
                // at index 1. A zone with a new Id is added at the end instead.
                var index = (thisCamera.Zones ??= []).FindIndex(z => z.Id == zone.Id);
                if (index >= 0)
                {
                    (thisCamera.Zones)[index] = zone;
                    return;
                }
                (thisCamera.Zones).Add(zone);
            });
        }

        internal void RemoveZone(Guid cameraId, Guid id)
        {
            cameraConfigService.Update(config =>
            {
                var thisCamera = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                if (thisCamera == null)
                {
                    return;
                }
                // If Zones is null or holds no zone with this Id, the callback ends without
                // changes.
                var item = thisCamera.Zones?.FirstOrDefault(c => c.Id == id);
                if(item == null) { return; }
                (thisCamera.Zones).Remove(item);

            });
        }
        public void RemoveCamera(Guid cameraId)
        {
            cameraConfigService.Update(config =>
            {
                var thisCamera = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                if (thisCamera == null)
                {
                    return;
                }
                config.Cameras.Remove(thisCamera);
            });
        }
        public void UpdateCamera(CameraConfig newConfig)
        {
            cameraConfigService.Update(config =>
            {
                var camera = config.Cameras.FirstOrDefault(c => c.Id == newConfig.Id);
                if (camera == null)
                {
                    return;
                }
                // The camera was just taken from this same list, so the index is found. The whole
                // entry is then swapped for newConfig, which replaces its zones and areas too.
                var index = config.Cameras.IndexOf(camera);
                if (index == -1)
                {
                    return;
                }
                config.Cameras[index] = newConfig;
                
            });
        }
        internal CameraConfig AddCamera(CameraConfig newConfig)
        {
            cameraConfigService.Update(config =>
            {
                // The caller's Id is kept as given, so the caller must make sure it is unique.
                config.Cameras.Add(newConfig);             
            });
            return newConfig;
        }

        internal CameraConfig AddCamera(string name, string path)
        {
            // A fresh Guid gives the new camera its own Id, and Zones starts empty instead of
            // null.
            var newConfig = new CameraConfig()
            {
                Id = Guid.NewGuid(),
                Name = name,
                Path = path,               
                Zones = []
            };
            return AddCamera(newConfig);
        }

        public void UpdateIsSignalLost(Guid cameraId, bool isSignalLost)
        {
            cameraConfigService.Update(config =>
            {
                var config1 = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                // The callback returns true when the camera is missing or the flag differs, and
                // false only when the stored flag already equals the new one.
                if (config1 == null || config1.IsSignalLost != isSignalLost)
                {
                    if (config1 != null)
                    {
                        config1.IsSignalLost = isSignalLost;
                    }
                    return true;
                }
                return false;
            });
        }
        public void UpdateVolume(Guid cameraId, int volume)
        {
            cameraConfigService.Update(config =>
            {
                var config1 = config.Cameras.FirstOrDefault(c => c.Id == cameraId);
                // Same rule as the signal flag: false only when the camera exists and already has
                // this volume.
                if (config1 == null || config1.Volume != volume)
                {
                    if (config1 != null) config1.Volume = volume;
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Builds a new sorted copy on every read, so changing the returned list does not reorder
        /// or edit the configuration.
        /// </summary>
        public List<CameraConfig> AvailableCameras => cameraConfigService.Config.Cameras.OrderBy(c => c.Name).ToList();
    }
}
