/*
 * Checks settings persistence: PluginSettingsStore writing a JSON file under the config folder and
 * raising Changed, AtomicFile keeping a backup and recovering from an unreadable file, and
 * ConfigList giving the records that hold one value equality.
 */
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;
using RalteRex.Common.Helpers;

namespace RalteRex.Tests.Common;

public class SettingsFileTests
{
    public record Settings
    {
        public string Name { get; set; } = "";
        public ConfigList<string> Items { get; set; } = [];
    }

    [Fact]
    public void PluginSettingsStore_saves_and_a_new_store_reads_it_back()
    {
        var name = $"store-{Guid.NewGuid():N}";
        var saved = new Settings { Name = "garage", Items = ["a", "b"] };
        Settings? changed = null;
        var store = new PluginSettingsStore<Settings>(name);
        store.Changed += (_, value) => changed = value;

        store.Save(saved);

        // Changed receives the very instance passed to Save, and a second store reads an equal
        // record, which needs ConfigList to compare by items.
        Assert.Same(saved, changed);
        Assert.True(File.Exists(Path.Combine(EnvHelper.GetConfigPath(), "plugins", name + ".json")));
        Assert.Equal(saved, new PluginSettingsStore<Settings>(name).Value);
    }

    [Fact]
    public void AtomicFile_falls_back_to_the_backup_and_moves_the_unreadable_file_aside()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "layout.json");
        AtomicFile.WriteAllText(path, "first");
        AtomicFile.WriteAllText(path, "second");
        // The second write leaves the first content in the .bak file.
        Assert.Equal("first", File.ReadAllText(path + ".bak"));

        File.WriteAllText(path, "{ torn");
        // The parser returns null for text starting with a brace, so the torn content counts as
        // unreadable and Load falls back to the backup.
        var loaded = AtomicFile.Load(path, text => text.StartsWith('{') ? null : text);

        Assert.Equal("first", loaded);
        Assert.Single(Directory.GetFiles(dir, "layout.json.corrupt-*"));
        Assert.Null(AtomicFile.Load(Path.Combine(dir, "missing.json"), text => text));
    }

    [Fact]
    public void ConfigList_compares_by_items_so_configs_holding_one_are_equal()
    {
        var a = new ActionsConfig { Actions = [new ActionItemConfig { Actions = [new ActionConfigBase()] }] };
        var b = new ActionsConfig { Actions = [new ActionItemConfig { Actions = [new ActionConfigBase()] }] };

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, b with { Actions = [] });
        // Order counts: 1, 2 and 2, 1 are not equal.
        Assert.NotEqual(new ConfigList<int>([1, 2]), [2, 1]);
    }
}
