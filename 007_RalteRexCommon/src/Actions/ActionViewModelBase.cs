/*
 * Action view model base that re-runs OnInitialize whenever its model raises ModelChanged, so
 * in-place config edits reach the view.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RalteRex.Common.Actions;

public abstract partial class ActionViewModelBase : Mvvm.ViewModelBase
{
    public abstract ActionBaseModel Model { get; }

    [ObservableProperty]
    public partial string Description { get; set; }

    protected override void SubscribeToEvents()
    {
        Model.ModelChanged += OnModelChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        // Detaches the handler so the model no longer references this view model.
        Model.ModelChanged -= OnModelChanged;
    }

    void OnModelChanged(object? sender, EventArgs e)
    {
        OnInitialize();
    }
}
