/*
 * Presents a sound action to the editor, backed by the model: the available sounds, the chosen
 * sound, volume, loop, and commands to start and stop playback. The model reports playback changes
 * through an event. While the view model is subscribed, that event is forwarded into the
 * observable IsPlaying property. The description text follows the selected sound once OnInitialize
 * has run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Actions;
using RalteRex.Common.Services;
using NLog;

namespace RalteRex.CommonPlugins.Actions.PlaySound;

internal partial class PlaySoundActionViewModel : ActionViewModelBase
{
    public delegate PlaySoundActionViewModel Factory();

    private readonly PlaySoundActionModel _model;
    /// <summary>
    /// Stays false until OnInitialize, so sound changes before that do not rewrite Description.
    /// </summary>
    private bool _isInitalized;
    [ObservableProperty] public partial bool IsPlaying { get; set; }

    public PlaySoundActionViewModel(PlaySoundActionModel model, IAudioAlertService audioAlertService)
    {
        Sounds = audioAlertService.Sounds;
        _model = model;
        IsPlaying = model.IsSoundPlaying;
    }

    public override ActionBaseModel Model => _model;

    protected override void OnInitialize()
    {
        OnPropertyChanged(nameof(Loop));
        OnPropertyChanged(nameof(Volume));
        OnPropertyChanged(nameof(SelectedSound));
        UpdateDescription();
        _isInitalized = true;
    }

    private void UpdateDescription()
    {
        Description = $"Play sound -> {SelectedSound}";
    }

    public bool Loop
    {
        get => _model.Loop;
        set => _model.Loop = value;
    }

    public int Volume
    {
        get => _model.Volume;
        set
        {
            // Notification is raised only when the value actually differs, which avoids redundant
            // binding updates.
            if (_model.Volume != value)
            {
                _model.Volume = value;
                OnPropertyChanged(nameof(Volume));
            }
        }
    }
    /// <summary>
    /// Assigned from the audio alert service's list at construction.
    /// </summary>
    [ObservableProperty] public partial string[] Sounds { get; set; }

    public string SelectedSound
    {
        get => _model.SelectedSound;
        set
        {
            if (_model.SelectedSound != value)
            {
                _model.SelectedSound = value;
                OnSelectedSoundChanged();
            }
        }
    }

    private void OnSelectedSoundChanged()
    {
        if (!_isInitalized)
            return;

        UpdateDescription();
    }

    /// <summary>
    /// The toolkit generates StartPlayingCommand from this method so a button can bind to it.
    /// </summary>
    [RelayCommand]
    public void StartPlaying()
    {
        _model.Play();
    }

    [RelayCommand]
    public void StopPlaying()
    {
        _model.StopPlaying();
    }

    private void OnIsSoundPlayingChanged(object? sender, bool isPlaying)
    {
        IsPlaying = isPlaying;
    }

    protected override void SubscribeToEvents()
    {
        base.SubscribeToEvents();
        _model.IsSoundPlayingChanged += OnIsSoundPlayingChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        _model.IsSoundPlayingChanged -= OnIsSoundPlayingChanged;
    }

    public override void OnDispose()
    {
    }
}
