using System;
using System.Threading.Tasks;

namespace RalteRex.Common.Services;

/// <summary>
/// A playing audio-alert sound. Disposing it ends the playback.
/// </summary>
public interface IAudioAlertSound : IAsyncDisposable
{
    /// <summary>
    /// Whether the sound loops.
    /// </summary>
    bool Loop { get; set; }

    /// <summary>
    /// Playback volume.
    /// </summary>
    int Volume { get; set; }

    /// <summary>
    /// Raised when the sound has finished playing.
    /// </summary>
    event EventHandler Finished;
}

/// <summary>
/// Plays the configured audio-alert sounds. The concrete implementation is host
/// specific.
/// </summary>
public interface IAudioAlertService : IDisposable
{
    /// <summary>
    /// The names of the sounds offered in the configuration.
    /// </summary>
    string[] Sounds { get; }

    /// <summary>
    /// Prepares the configured sounds for playback.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Plays a configured sound.
    /// </summary>
    Task<IAudioAlertSound> PlaySound(string sound, int volume, bool loop);
}
