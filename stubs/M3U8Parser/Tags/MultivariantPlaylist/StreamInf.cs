// Replaces M3U8Parser's StreamInf tag (only what RalteRex calls): one variant stream of a
// multivariant playlist.
namespace M3U8Parser.Tags.MultivariantPlaylist;

public class StreamInf
{
    public int Bandwidth { get; set; }

    public string? Uri { get; set; }

    /// <summary>
    /// Reads the tag's attribute list, e.g. BANDWIDTH=1280000,CODECS="avc1.4d401f,mp4a.40.2";
    /// commas inside quoted values do not split attributes.
    /// </summary>
    internal static StreamInf FromAttributes(string attributes)
    {
        var stream = new StreamInf();
        var inQuotes = false;
        var start = 0;
        for (var i = 0; i <= attributes.Length; i++)
        {
            if (i < attributes.Length && attributes[i] == '"')
                inQuotes = !inQuotes;
            if (i < attributes.Length && (attributes[i] != ',' || inQuotes))
                continue;

            var attribute = attributes[start..i];
            start = i + 1;
            var equals = attribute.IndexOf('=');
            if (equals > 0 && attribute[..equals].Trim() == "BANDWIDTH" && int.TryParse(attribute[(equals + 1)..].Trim(), out var bandwidth))
                stream.Bandwidth = bandwidth;
        }

        return stream;
    }
}
