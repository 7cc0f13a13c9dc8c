/*
 * Wraps one sound playback for callers: it passes volume and loop through, re-raises the
 * playback's Finished event with itself as sender, and disposes the playback when it is disposed.
 */
using RalteRex.Common.Services;
using RalteRex.Gstreamer.Playbacks;
using System;
using System.Threading.Tasks;

namespace RalteRex.Gui.Services
{
    public class AudioAlertSound : IAudioAlertSound, IAsyncDisposable
    {
        private readonly SoundFilePlayback _soundPlayback;

        public AudioAlertSound(SoundFilePlayback soundPlayback)
        {
            _soundPlayback = soundPlayback;
            _soundPlayback.Finished += OnFinished;
        }

        public event EventHandler? Finished;

        void OnFinished(object? sender, EventArgs e)
        {
            Finished?.Invoke(this, e);
        }

        public int Volume { get => _soundPlayback.Volume; set => _soundPlayback.Volume = value; }
        public bool Loop { get => _soundPlayback.Loop; set => _soundPlayback.Loop = value; }

        public async ValueTask DisposeAsync()
        {
            // Unhooking first stops a Finished event raised during disposal from reaching
            // subscribers of this wrapper.
            _soundPlayback.Finished -= OnFinished;
            await _soundPlayback.DisposeAsync();
        }
    }
}
