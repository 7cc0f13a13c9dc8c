/*
 * Backs an empty camera slot: lists the parent's cameras, taken once at construction, and forwards
 * a chosen camera's id or an add request to the parent, doing nothing when no parent was given.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalteRex.Gui.Configuration.Cameras;

namespace RalteRex.Gui.LiveCamera.ViewModels;

internal partial class CameraNotSelectedViewModel : CameraViewModelBase
{
    private readonly LiveCameraViewModel? _parent;
    public CameraNotSelectedViewModel(LiveCameraViewModel? parent=null)
    {
        _parent = parent;
        AvailableCameras = parent?.GetCurrentCameras() ?? new List<CameraConfig>();
    }

    public bool CanChooseCamera => _parent != null;

    public IReadOnlyList<CameraConfig> AvailableCameras { get; }
    public bool HasAvailableCameras => AvailableCameras.Count > 0;

    public CameraConfig? SelectedCamera
    {
        // Always reads null, so the picker shows no selection; the setter only forwards a non-null
        // choice.
        get => null;
        set
        {
            if (value != null)
                _parent?.OnSelectedCameraChanged(value.Id);
        }
    }

    /// <summary>
    /// The toolkit generates an AddCameraCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task AddCamera()
    {
        if( _parent != null)
            await _parent.OnAddNewCamera();
    }
}
