/*
 * Page view model that owns one camera-list editor, created through its factory at construction
 * and then initialized and disposed along with the page.
 */
using RalteRex.Common.Mvvm;
using RalteRex.Gui.EditCameras.ViewModels;

namespace RalteRex.Gui.ApplicationRoot.Pages
{
    public class EditCamerasPageViewModel : ViewModelBase
    {
        private readonly EditCameraListViewModel.Factory _editCameraListViewModelFactory;

        public EditCameraListViewModel CameraList { get; }

        public EditCamerasPageViewModel(EditCameraListViewModel.Factory editCameraListViewModelFactory)
        {
            _editCameraListViewModelFactory = editCameraListViewModelFactory;

            // The list is built once in the constructor, but Initialize is left until
            // OnInitialize.
            CameraList = _editCameraListViewModelFactory.Invoke();
        }

        public delegate EditCamerasPageViewModel Factory();

        protected override void OnInitialize()
        {
            CameraList.Initialize();
        }

        public override void OnDispose()
        {
            CameraList.Dispose();
        }
    }
}
