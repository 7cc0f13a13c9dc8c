// Replaces M3U8Parser's MasterPlaylist (only what RalteRex calls): parses an HLS multivariant
// playlist's #EXT-X-STREAM-INF entries.
using M3U8Parser.Tags.MultivariantPlaylist;

namespace M3U8Parser;

public class MasterPlaylist
{
    public List<StreamInf> Streams { get; } = [];

    /// <summary>
    /// Each #EXT-X-STREAM-INF tag gives one stream whose URI is the next line that is neither blank
    /// nor a tag or comment.
    /// </summary>
    public static MasterPlaylist LoadFromText(string text)
    {
        var playlist = new MasterPlaylist();
        StreamInf? pending = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
            {
                pending = StreamInf.FromAttributes(line["#EXT-X-STREAM-INF:".Length..]);
            }
            else if (!line.StartsWith('#') && pending != null)
            {
                pending.Uri = line;
                playlist.Streams.Add(pending);
                pending = null;
            }
        }

        return playlist;
    }
}
