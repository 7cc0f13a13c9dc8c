/*
 * Represents one available action type in a picker; invoking its generated AddActionCommand passes
 * the stored Key to the owning camera action item, which asks its model to add an action.
 */
using CommunityToolkit.Mvvm.Input;

namespace RalteRex.Gui.Actions.ViewModels;

public partial class ActionChoiceViewModel
{
    private readonly CameraActionItemViewModel _cameraActionItemViewModel;

    public ActionChoiceViewModel(
        string name,
        string key,
        CameraActionItemViewModel cameraActionItemViewModel)
    {
        Name = name;
        Key = key;
        _cameraActionItemViewModel = cameraActionItemViewModel;
    }

    public string Name { get; set; }

    public string Key { get; set; }

    [RelayCommand]
    private void AddAction()
    {
        _cameraActionItemViewModel.AddAction(Key);
    }
}
