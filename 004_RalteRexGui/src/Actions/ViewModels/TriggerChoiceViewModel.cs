namespace RalteRex.Gui.Actions.ViewModels;

using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

/// Single option for adding a trigger: identifies a trigger type by display name and plugin key, and adds a
/// trigger of that type to the owning action.
public partial class TriggerChoiceViewModel
{
    private readonly CameraActionItemViewModel _cameraActionItemViewModel;

    public TriggerChoiceViewModel(string name, string key, CameraActionItemViewModel cameraActionItemViewModel)
    {
        this.Name = name;
        this.Key = key;
        this._cameraActionItemViewModel = cameraActionItemViewModel;
    }
    
    [RelayCommand]
    public async Task AddTrigger()
    {
        await this._cameraActionItemViewModel.AddTrigger(this.Key);
    }
    
    public string Name { get; set; }
    public string Key { get; set; }
}
