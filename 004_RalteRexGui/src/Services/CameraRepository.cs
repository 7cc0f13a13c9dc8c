/*
 * Shares live camera models between users through reference counting. Get returns the cached model
 * for a configured camera or creates one through the factory, and each call adds one reference.
 * ReleaseCamera removes one reference and disposes the model when none remain. So every successful
 * Get or GetAndStart must be matched by exactly one ReleaseCamera. Starting is separate from
 * getting: GetAndStart and EnsureCamerasStarted start only models that are Stopped.
 */
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.Capture;
using NLog;

namespace RalteRex.Gui.Services
{
    public class CameraRepository(CameraListProvider _cameraListProvider, LiveCameraModel.Factory _liveCameraModelFactory)
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a snapshot of the models currently held, whether or not they have been started.
        /// </summary>
        public IReadOnlyList<LiveCameraModel> ActiveCameras => _cameraRepo.Values.Select(i => i.CameraModel).ToList();

        class CameraRepoItem(int count, LiveCameraModel cameraModel)
        {
            public int Count { get; set; } = count;
            public LiveCameraModel CameraModel { get; set; } = cameraModel;
        }
        Dictionary<Guid, CameraRepoItem> _cameraRepo = [];

        public LiveCameraModel? Get(Guid cameraId)
        {
            // A camera removed from the configuration returns null even if its model is still
            // cached, and the count is not changed.
            var camera = _cameraListProvider.AvailableCameras.FirstOrDefault(c => c.Id == cameraId);
            if (camera == null)
            {
                return null;
            }
            // Two Gets for one Id give Count 2. The first release leaves Count 1 and the model
            // running, and the second release disposes it.
            if (_cameraRepo.TryGetValue(cameraId, out var item))
            {
                item.Count++;
                return item.CameraModel;
            }
            var cameraModel = _liveCameraModelFactory(camera);
            _cameraRepo.Add(cameraId, new CameraRepoItem(1, cameraModel));
            return cameraModel;
        }


        public async Task EnsureCamerasStarted(IEnumerable<LiveCameraModel> cameraModels)
        {
            var currentTask = new List<Task>();
            foreach (var source in cameraModels)
            {
                // Models that are Stopped are started together and awaited as a group. Models that
                // are Stopping are only logged, and models in other states are left alone.
                if (source.State == CaptureStatus.Stopped)
                {
                    var t = source.Start();
                    currentTask.Add(t);
                    _logger.Info("Started capture from: {0}", source.CameraName);
                }
                else if (source.State == CaptureStatus.Stopping)
                {
                    _logger.Warn("Camera {0} was still Stopping when its grid loaded — it will not start on its own", source.CameraName);
                }
            }
            await Task.WhenAll(currentTask);
        }
        public async Task<LiveCameraModel?> GetAndStart(Guid cameraId, Action<LiveCameraModel>? executeAfterCreation = null)
        {
            var cameraModel = Get(cameraId);
            if (cameraModel == null)
            {
                return cameraModel;
            }
            // The callback runs on cache hits as well as new models, and always before any start.
            executeAfterCreation?.Invoke(cameraModel);
            if (cameraModel.State == CaptureStatus.Stopped)
            {
                await cameraModel.Start();
            }
            return cameraModel;
        }
        public async Task ReleaseCamera(Guid cameraId)
        {
            if (!_cameraRepo.TryGetValue(cameraId, out var item))
            {
                return;
            }
            item.Count--;
            if (item.Count > 0)
            {
                return;
            }
            // The entry is removed before the await, so a Get that arrives during disposal creates
            // a fresh model instead of returning the one being disposed.
            _cameraRepo.Remove(cameraId);
            await item.CameraModel.DisposeAsync();           
        }
    }
}
