/*
 * Turns a statistics provider's key/value snapshot into a two-level display tree: named subgroups,
 * each holding rows found by key. DisplayStats walks the snapshot and sends every entry to
 * AddOrUpdateItem. That method looks the raw key up in a static table to get a caption and
 * subgroup, creates the subgroup on first use, and then either updates the existing row in place
 * or appends a new one. Because rows are reused, repeated snapshots keep the same row objects and
 * only change their values. Neither method removes rows, so a row stays even when a later snapshot
 * lacks its key.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalteRex.Common.Models.Statistics;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public class CameraStatisticsGroupViewModel
{
    /// <summary>
    /// Maps raw statistic keys to a display caption and a subgroup name. An empty subgroup places
    /// the row in the unnamed group. Several keys share captions such as "Call overhead" or
    /// "Total"; only their subgroup tells them apart.
    /// </summary>
    private static readonly Dictionary<string, (string Caption, string Subgroup)> _keyToCaption = new()
    {
        // Video
        { "resolution", ("Resolution", "") },
        { "fps", ("Fps", "") },
        { "frame_data_extract_time", ("Frame data extract", "") },
        { "draw_duration", ("Draw frame", "") },
        // Delay
        { "delay_app", ("In app (total)", "Delay") },
        { "delay_jitterbuffer", ("Jitter buffer", "Delay") },
        { "delay_after_jitterbuffer", ("Decode + display", "Delay") },
        // Stream settings
        { "stream_protocol", ("Protocol", "Stream") },
        { "stream_codec", ("Codec", "Stream") },
        { "stream_decoder", ("Decoder", "Stream") },
        { "stream_nominal_fps", ("Declared rate", "Stream") },
        { "stream_audio", ("Audio", "Stream") },
        { "stream_source", ("Source", "Stream") },
        // Connection
        { "conn_state", ("State", "Connection") },
        { "conn_uptime", ("Connected for", "Connection") },
        { "conn_reconnects", ("Reconnects", "Connection") },
        { "conn_last_reconnect", ("Last reconnect", "Connection") },
        { "conn_last_error", ("Last error", "Connection") },
        // Detection/Resize
        { "img_extract_duration", ("Extract image", "Resize&blob") },
        { "img_resize_duration", ("Resize image", "Resize&blob") },
        { "img_blob_create", ("Create blob", "Resize&blob") },
        { "blob_native_call_overhead", ("Call overhead", "Resize&blob") },
        { "blob_total_duration", ("Total", "Resize&blob") },
        { "inference_native_call_overhead", ("Call overhead", "Inference") },
        { "inference_total_duration", ("Total", "Inference") },
        { "parse_parse_duration", ("Parse", "Parse result") },
        { "parse_nms_duration", ("NMS", "Parse result") },
        { "parse_native_call_overheadn", ("Call overhead", "Parse result") },
        { "parse_total_duration", ("Total", "Parse result") }
    };
    
    /// <summary>
    /// The provider is kept so the owning view model can find this group again by reference.
    /// </summary>
    public CameraStatisticsGroupViewModel(StatisticsProviderBase statisticsProvider, string name)
    {
        StatisticsProvider = statisticsProvider;
        Name = name;
    }

    public string Name { get; }
    public StatisticsProviderBase StatisticsProvider { get; }

    public ObservableCollection<CameraStatisticsSubgroupViewModel> Items { get; } = new();
    
    public void DisplayStats(StatsCollection stats)
    {
        foreach (var stat in stats.StatsDictionary)
        {
            var key = stat.Key;
            var value = stat.Value;
            // Null values are shown as "-", so the key still gets a row.
            AddOrUpdateItem(key, value?.ToString() ?? "-");
        }
    }

    private void AddOrUpdateItem(string key, string value)
    {
        // Keys missing from the table use the raw key as caption and the unnamed subgroup. For
        // example, a key "gpu_temp" becomes a row captioned "gpu_temp" under subgroup "".
        if (!_keyToCaption.TryGetValue(key, out var itemDescriptor))
        {
            itemDescriptor = (key, ""); // default
        }
        // Subgroups are created lazily. Their display order is therefore the order in which their
        // first key arrives, not the order of the table.
        var subgroup = Items.FirstOrDefault(i => i.Name == itemDescriptor.Subgroup);
        if (subgroup == null)
        {
            subgroup = new CameraStatisticsSubgroupViewModel
            {
                Name = itemDescriptor.Subgroup,
                Items = new ObservableCollection<CameraStatisticsItemViewModel>()
            };
            Items.Add(subgroup);
        }
        // Rows are matched by key within the subgroup. Updating in place keeps the bound row
        // object, and its own change notification refreshes the view.
        var item = subgroup.Items.FirstOrDefault(i => i.Key == key);
        if (item != null)
        {
            item.Update(value);
            return;
        }
        subgroup.Items.Add(new CameraStatisticsItemViewModel(key, itemDescriptor.Caption, value));
    }
}
