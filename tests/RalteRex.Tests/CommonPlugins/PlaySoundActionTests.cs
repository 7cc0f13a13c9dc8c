/*
 * Plays the plugin's default alert sound once through GStreamer. The config comes from the
 * plugin's own default factory with Loop switched off. The test waits for IsSoundPlayingChanged to
 * report the start and then the end, each within GstTestHost.Patience. It runs in the Gstreamer
 * collection.
 */
using RalteRex.Common.Services;
using RalteRex.CommonPlugins;
using RalteRex.CommonPlugins.Actions.PlaySound;
using RalteRex.Gui.Services;
using RalteRex.Tests.Gstreamer;

namespace RalteRex.Tests.CommonPlugins;

[Collection("Gstreamer")]
public class PlaySoundActionTests
{
    [Fact]
    public async Task Entering_plays_the_default_sound_through_GStreamer_until_it_finishes()
    {
        GstTestHost.EnsureStarted();
        using var sounds = new AudioAlertService();
        sounds.Initialize();
        var config = (PlaySoundActionConfig)(await new CommonPlugin(sounds, null!, new DetectionModelProvider()).Load())
            .ActionDefinitions.Single(a => a.Key == "play-sound").DefaultConfigFunc();
        var action = new PlaySoundActionModel(config with { Loop = false }, new FakeCamera(), sounds);
        var started = new TaskCompletionSource();
        var finished = new TaskCompletionSource();
        // A true event completes started and a false one completes finished. TrySetResult ignores
        // repeated events.
        action.IsSoundPlayingChanged += (_, playing) => (playing ? started : finished).TrySetResult();

        action.UpdateIsActivated(true, null);

        await started.Task.WaitAsync(GstTestHost.Patience);
        await finished.Task.WaitAsync(GstTestHost.Patience);
        Assert.False(action.IsSoundPlaying);
    }
}
