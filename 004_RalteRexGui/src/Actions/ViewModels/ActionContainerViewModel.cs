/*
 * Wraps one action view model for display inside a camera action item, mirroring the action
 * model's activation flag and routing removal back to the owning item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common;
using RalteRex.Common.Actions;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.Actions.ViewModels;

public partial class ActionContainerViewModel : ViewModelBase
{
    private readonly CameraActionItemViewModel _parentActionItem;

    public ActionContainerViewModel(ActionViewModelBase action, CameraActionItemViewModel parentActionItem)
    {
        Action = action;
        _parentActionItem = parentActionItem;
        // Seeds the flag from the model so it is correct before any IsActivatedChanged event
        // arrives.
        IsActivated = Action.Model.IsActivated;
        Initialize();
    }

    [RelayCommand]
    public void Remove()
    {
        // Only asks the parent to remove the model entry; this container is disposed in the
        // parent's SyncActions, not here.
        _parentActionItem.RemoveAction(this);
    }

    public ActionViewModelBase Action { get; }

    [ObservableProperty]
    public partial bool IsActivated { get; private set; }

    private void IsActivatedChanged(object? sender, bool isActivated)
    {
        IsActivated = isActivated;
    }

    protected override void SubscribeToEvents()
    {
        Action.Model.IsActivatedChanged += IsActivatedChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        Action.Model.IsActivatedChanged -= IsActivatedChanged;
    }

    public override void OnDispose()
    {
        // The wrapped action view model is disposed before the base cleanup runs.
        Action.Dispose();
        base.OnDispose();
    }
}
