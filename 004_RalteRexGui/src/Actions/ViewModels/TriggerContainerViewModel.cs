/*
 * The container wraps one trigger view model for display inside an action item. It copies the
 * trigger model's current Result at construction and updates IsActivated from ResultChanged
 * afterwards. Remove and size-edit requests go to the parent CameraActionItemViewModel, which owns
 * the list of containers.
 */
namespace RalteRex.Gui.Actions.ViewModels;

using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Actions;
using RalteRex.Common.Mvvm;
using NLog;

/// Container wrapping every trigger of an action. It mirrors the trigger's activation result, offers a
/// remove command and forwards size edit requests to the owning action.
public partial class TriggerContainerViewModel : ViewModelBase
{
    private readonly CameraActionItemViewModel _parentActionItem;
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public TriggerContainerViewModel(
        TriggerViewModelBase triggerViewModelBase,
        CameraActionItemViewModel cameraActionItemViewModel)
    {
        this.Trigger = triggerViewModelBase;
        this._parentActionItem = cameraActionItemViewModel;
        // The current result is copied first, so the flag is correct even before any ResultChanged
        // fires.
        this.IsActivated = this.Trigger.Model.Result;

        this.Initialize();
    }

    public TriggerViewModelBase Trigger { get; }

    /// Current activation result of the trigger model.
    [ObservableProperty] public partial bool IsActivated { get; set; }

    [RelayCommand]
    public async Task Remove()
    {
        try
        {
            // A failed removal is only logged, so the command completes and the container may stay
            // in place.
            await this._parentActionItem.RemoveTrigger(this);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error removing trigger");
        }
    }

    private void OnResultChanged(object? sender, bool isActivated)
    {
        this.IsActivated = isActivated;
    }

    protected override void SubscribeToEvents()
    {
        // Both handlers are attached to objects this container wraps. UnsubscribeFromEvents
        // detaches exactly the same pair.
        this.Trigger.Model.ResultChanged += this.OnResultChanged;
        this.Trigger.SizeEditRequested += this.OnSizeEditRequested;
    }

    protected override void UnsubscribeFromEvents()
    {
        this.Trigger.Model.ResultChanged -= this.OnResultChanged;
        this.Trigger.SizeEditRequested -= this.OnSizeEditRequested;
    }

    private void OnSizeEditRequested(object? sender, SizeEditRequestEventArgs e)
    {
        // The event args go to the parent unchanged; this container does no size handling itself.
        this._parentActionItem.HandleSizeEditRequest(e);
    }

    public override void OnDispose()
    {
        // Disposing the container also disposes the wrapped trigger view model, so the container
        // owns it.
        this.Trigger.Dispose();
    }
}
