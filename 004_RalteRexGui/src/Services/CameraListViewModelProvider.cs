/*
 * Builds the camera choices for the view. The list always starts with an empty placeholder,
 * followed by one RTSP view model per configured camera in name order.
 */
using RalteRex.Gui.ViewModels;

namespace RalteRex.Gui.Services
{
    public class CameraListViewModelProvider(CameraListProvider _cameraListProvider)
    {
        public List<InputDeviceViewModelBase> GetCameras()
        {
            var result = new List<InputDeviceViewModelBase>() { new EmptyCameraViewModel() };
            foreach (var camera in _cameraListProvider.AvailableCameras)
            {
                var path = camera.Name;
                // The camera's Path becomes the RTSP URI. The local variable named path actually
                // holds the camera name.
                result.Add(new InputRtspViewModel() { Id = camera.Id, Name = path, RtspUri = camera.Path });
            }
            return result;
        }
    }
}
