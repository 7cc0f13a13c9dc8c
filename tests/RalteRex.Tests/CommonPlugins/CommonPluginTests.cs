using RalteRex.Common.Plugin;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins;
using RalteRex.CommonPlugins.Actions.PlaySound;

namespace RalteRex.Tests.CommonPlugins;

public class CommonPluginTests
{
    private sealed class ShippedSounds(string[] sounds) : IAudioAlertService
    {
        public string[] Sounds => sounds;
        public void Initialize() { }
        public Task<IAudioAlertSound> PlaySound(string sound, int volume, bool loop) => throw new NotSupportedException();
        public void Dispose() { }
    }

    private sealed class Registry : IPluginServiceRegistry
    {
        public List<string> Added { get; } = [];
        public void AddSingleton<TService>() where TService : class => Added.Add("singleton " + typeof(TService).Name);
        public void AddTransient<TService>() where TService : class => Added.Add("transient " + typeof(TService).Name);
    }

    [Fact]
    public async Task Load_offers_every_trigger_action_resolver_and_settings_section_with_working_defaults()
    {
        // Where 004's AudioAlertService lists the alert sounds from: <app folder>/Assets/Sounds/*.mp3.
        var sounds = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds"), "*.mp3")
            .Select(Path.GetFileNameWithoutExtension).ToArray();
        var result = await new CommonPlugin(new ShippedSounds(sounds!), null!, new DetectionModelProvider()).Load();

        Assert.Equal(["object-detected", "schedule", "motion-detected"], result.TriggerDefinitions.Select(d => d.Key));
        Assert.Equal(["execute-command", "elmerio-switch", "play-sound", "record-video"], result.ActionDefinitions.Select(d => d.Key));
        Assert.Equal(["youtube-yt-dlp", "youtube-watch-page", "youtube-channel"], result.StreamSourceResolvers.Select(r => r.Key));
        Assert.Equal("Elmerio", Assert.Single(result.SettingsSections).Header);
        Assert.All(result.TriggerDefinitions, d => Assert.IsType(d.ConfigType, d.DefaultConfigFunc(null)));
        Assert.All(result.ActionDefinitions, d => Assert.IsType(d.ConfigType, d.DefaultConfigFunc()));
        var playSound = (PlaySoundActionConfig)result.ActionDefinitions.Single(d => d.Key == "play-sound").DefaultConfigFunc();
        Assert.Equal("Beep", playSound.Sound);

        var registry = new Registry();
        new CommonPluginServices().RegisterServices(registry);
        Assert.Equal(["singleton ElmerioSettingsStore", "singleton ElmerioConnectionService", "transient ElmerioSettingsViewModel"], registry.Added);
    }
}
