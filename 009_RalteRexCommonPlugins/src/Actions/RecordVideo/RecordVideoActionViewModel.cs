/*
 * Connects a video-recording action model to bindable UI properties. OnInitialize copies the
 * model's preroll duration into whole-second Preroll. After initialization, edits to Preroll are
 * written back to the model. IsRecording is refreshed from the model whenever its
 * IsRecordingChanged event fires, and the handler is attached and detached alongside the base
 * subscriptions.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.RecordVideo;

internal partial class RecordVideoActionViewModel : ActionViewModelBase
{
    private RecordVideoActionModel _model;

    public RecordVideoActionViewModel(RecordVideoActionModel model)
    {
        _model = model;
        Description = "Record a video";
    }

    public override ActionBaseModel Model => _model;

    protected override void OnInitialize()
    {
        // The cast truncates, so 2.9 seconds becomes 2.
        Preroll = (int)_model.PrerollDuration.TotalSeconds;
    }

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty] 
    private int _preroll;

    private void OnIsRecordingChanged(object? sender, EventArgs e)
    {
        // Reads the model's current flag rather than relying on the event arguments.
        IsRecording = _model.IsRecording;
    }

    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // While _isInitialized is false, changes only raise notifications and never write to the
        // model.
        if (!_isInitialized)
        {
            base.OnPropertyChanged(e);
            return;
        }

        if (e.PropertyName == nameof(Preroll))
        {
            _model.PrerollDuration = TimeSpan.FromSeconds(Preroll);
        }

        base.OnPropertyChanged(e);
    }

    protected override void SubscribeToEvents()
    {
        base.SubscribeToEvents();
        _model.IsRecordingChanged += OnIsRecordingChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        _model.IsRecordingChanged -= OnIsRecordingChanged;
    }
}
