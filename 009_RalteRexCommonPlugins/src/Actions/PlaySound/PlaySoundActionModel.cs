/*
 * Plays a selected alert sound through the audio alert service while a trigger is active. The
 * sound is released when the trigger ends, when the model is disposed or when StopPlaying is
 * called. The field _currentSound holds a single sound handle. Starting a new sound first releases
 * the old handle, and a handle that finishes on its own clears the field. Volume and loop changes
 * are applied to a live handle at once. Every change in whether a handle exists raises
 * IsSoundPlayingChanged, which the view model listens to.
 */
using System;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using RalteRex.Common.Services;
using NLog;

namespace RalteRex.CommonPlugins.Actions.PlaySound;

internal class PlaySoundActionModel : ActionBaseModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly IAudioAlertService _audioAlertService;
    private string _selectedSound = "";
    private IAudioAlertSound? _currentSound;
    private int _volume;
    private bool _loop;

    public event EventHandler<bool>? IsSoundPlayingChanged;
    private bool _isSoundPlaying;

    public PlaySoundActionModel(PlaySoundActionConfig config, ICameraInterface cameraInterface, IAudioAlertService audioAlertService)
        : base(cameraInterface)
    {
        _audioAlertService = audioAlertService;
        _selectedSound = config.Sound;
        _volume = config.Volume;
        _loop = config.Loop;
    }

    public bool IsSoundPlaying
    {
        get => _isSoundPlaying;
        set
        {
            _isSoundPlaying = value;
        }
    }

    public string SelectedSound
    {
        get => _selectedSound;
        set
        {
            // Changing the sound starts playing it at once, so picking an entry previews it;
            // setting the same name again does nothing.
            if (_selectedSound != value)
            {
                _selectedSound = value;
                PlaySound(value);
            }
        }
    }

    [ChatToolField("volume", "0-100")]
    public int Volume
    {
        get => _volume;
        set
        {
            _volume = value;
            if (_currentSound is not null)
            {
                _currentSound.Volume = value;
            }
        }
    }

    [ChatToolField("loop")]
    public bool Loop
    {
        get => _loop;
        set
        {
            _loop = value;
            if (_currentSound is not null)
            {
                _currentSound.Loop = value;
            }
        }
    }

    public override void EnterAction(DateTime? videoTimestamp)
    {
        PlaySound(SelectedSound);
    }

    /// <summary>
    /// Any handle already held is disposed and unsubscribed before the new request. A null result
    /// from the service leaves the model in the not-playing state.
    /// </summary>
    private async void PlaySound(string soundName)
    {
        try
        {
            CleanupCurrentSound();
            _currentSound = await _audioAlertService.PlaySound(soundName, _volume, _loop);
            if (_currentSound is not null)
            {
                _currentSound.Finished += CurrentSoundFinished;
            }

            UpdateIsPlaying();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to play sound {0}", soundName);
        }
    }

    private void CurrentSoundFinished(object? sender, EventArgs e)
    {
        CleanupCurrentSound();
        UpdateIsPlaying();
    }

    public override void ExitAction()
    {
        CleanupCurrentSound();
    }

    public override ActionConfigBase GetConfig()
    {
        return new PlaySoundActionConfig
        {
            Sound = SelectedSound,
            Volume = Volume,
            Loop = Loop
        };
    }

    private void UpdateIsPlaying()
    {
        var isPlaying = _currentSound is not null;
        // The event fires only on a transition. For example, replacing a playing sound raises
        // false from the cleanup, then true once the new handle arrives.
        if (_isSoundPlaying != isPlaying)
        {
            _isSoundPlaying = isPlaying;
            IsSoundPlayingChanged?.Invoke(this, _currentSound is not null);
        }
    }

    private void CleanupCurrentSound()
    {
        if (_currentSound is not null)
        {
            // Unsubscribing before disposal stops a late Finished callback from the released
            // handle from clearing a newer sound.
            _currentSound.Finished -= CurrentSoundFinished;
        }
        _currentSound?.DisposeAsync();
        _currentSound = null;
        UpdateIsPlaying();
    }

    internal void Play()
    {
        PlaySound(SelectedSound);
    }

    internal void StopPlaying()
    {
        CleanupCurrentSound();
    }

    protected override void OnDispose()
    {
        CleanupCurrentSound();
    }

    public override string ToString()
    {
        return $"PlaySound: {SelectedSound}";
    }
}
