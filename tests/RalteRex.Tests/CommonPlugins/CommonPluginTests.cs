/*
 * Loads the common plugin with a real alert-sound service and model provider. It checks the keys
 * and order of the triggers, actions and stream resolvers it offers, its single settings section,
 * and that every default config factory yields an instance of its declared ConfigType. It also
 * checks which services the plugin registers and their lifetimes, using a registry that only
 * records the calls.
 */
using RalteRex.Common.Plugin;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins;
using RalteRex.CommonPlugins.Actions.PlaySound;
using RalteRex.Gui.Services;

namespace RalteRex.Tests.CommonPlugins;

public class CommonPluginTests
{
    /// <summary>
    /// Records each registration as "lifetime TypeName" in call order, so the whole sequence can be
    /// compared as one list.
    /// </summary>
    private sealed class Registry : IPluginServiceRegistry
    {
        public List<string> Added { get; } = [];
        public void AddSingleton<TService>() where TService : class => Added.Add("singleton " + typeof(TService).Name);
        public void AddTransient<TService>() where TService : class => Added.Add("transient " + typeof(TService).Name);
    }

    [Fact]
    public async Task Load_offers_every_trigger_action_resolver_and_settings_section_with_working_defaults()
    {
        // 004's AudioAlertService lists the alert sounds shipped in <app folder>/Assets/Sounds.
        using var sounds = new AudioAlertService();
        sounds.Initialize();
        var result = await new CommonPlugin(sounds, null!, new DetectionModelProvider()).Load();

        Assert.Equal(["object-detected", "schedule", "motion-detected"], result.TriggerDefinitions.Select(d => d.Key));
        Assert.Equal(["execute-command", "elmerio-switch", "play-sound", "record-video"], result.ActionDefinitions.Select(d => d.Key));
        Assert.Equal(["youtube-yt-dlp", "youtube-watch-page", "youtube-channel"], result.StreamSourceResolvers.Select(r => r.Key));
        Assert.Equal("Elmerio", Assert.Single(result.SettingsSections).Header);
        // Trigger default factories take an argument, passed as null here; action factories take
        // none.
        Assert.All(result.TriggerDefinitions, d => Assert.IsType(d.ConfigType, d.DefaultConfigFunc(null)));
        Assert.All(result.ActionDefinitions, d => Assert.IsType(d.ConfigType, d.DefaultConfigFunc()));
        var playSound = (PlaySoundActionConfig)result.ActionDefinitions.Single(d => d.Key == "play-sound").DefaultConfigFunc();
        // The play-sound default must name a sound that the initialized AudioAlertService lists,
        // here "Beep".
        Assert.Equal("Beep", playSound.Sound);

        var registry = new Registry();
        new CommonPluginServices().RegisterServices(registry);
        Assert.Equal(["singleton ElmerioSettingsStore", "singleton ElmerioConnectionService", "transient ElmerioSettingsViewModel"], registry.Added);
    }
}
