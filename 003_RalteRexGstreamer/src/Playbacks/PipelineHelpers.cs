using System.Text;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.Playbacks;

internal class PipelineHelpers
{
    /// <summary>
    /// Builds the Gst element name for a per-camera pipeline.
    /// </summary>
    internal static string PipelineName(string prefix, string cameraName)
    {
        // Example: prefix "cam", name "Front Door #2" gives "cam-Front-Door--2" after trimming the
        // trailing dash.
        string suffix = SanitizeForGstName(cameraName);
        // An all-symbol camera name sanitizes to empty, so the bare prefix is used; two such
        // cameras would then share one name.
        return string.IsNullOrEmpty(suffix) ? prefix : $"{prefix}-{suffix}";
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '-' and trims the dashes
    /// from both ends.
    /// </summary>
    private static string SanitizeForGstName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        // Capacity equals the input length because each character maps to exactly one output
        // character.
        StringBuilder sb = new StringBuilder(name.Length);
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');

        // Only the ends are trimmed; runs of dashes inside the name are kept.
        return sb.ToString().Trim('-');
    }

    /// <summary>
    /// Leaving the element name null lets the definition pick its own name.
    /// </summary>
    internal static ElementDefinitionBase New(string factoryName, object? parameters = null, List<SignalHandlerDefinition>? links = null) =>
        new NewElementDefinition(factoryName, null, parameters, links);

    /// <summary>
    /// Property names are written as underscored members of the parameters object, for example
    /// Max_size_buffers.
    /// </summary>
    internal static ElementDefinitionBase New(string factoryName, string? elementName, object? parameters = null, List<SignalHandlerDefinition>? links = null) =>
        new NewElementDefinition(factoryName, elementName, parameters, links);

    /// <summary>
    /// Refers to an element already in the pipeline by name rather than creating a new one.
    /// </summary>
    internal static ElementDefinitionBase Get(string elementName) =>
        new GetElementByNameDefinition(elementName);

    internal static ElementDefinitionBase Get(Gst.Element element) =>
        new GetElementByInstanceDefinition(element);

    /// <summary>
    /// Non-leaky queue holding up to 40 buffers or one second.
    /// </summary>
    public static ElementDefinitionBase GstRecordingQueue(string? name = null) =>
        GstQueue(maxSizeBuffers: 40, maxSizeTime: TimeSpan.FromSeconds(1), leaky: QueueLeaky.No, maxSizeBytes: 0, name: name);

    /// <summary>
    /// Factory for 'queue2' element
    /// </summary>
    public static ElementDefinitionBase GstQueue2(string name, int maxSizeBuffers = 0, TimeSpan? maxSizeTime = null, int maxSizeBytes = 0,
        bool useBuffering = false) =>
        New("queue2", name,
            parameters: new { Max_size_buffers = maxSizeBuffers, Max_size_time = (ulong)(maxSizeTime ?? TimeSpan.FromSeconds(0)).TotalNanoseconds,
                Max_size_bytes = maxSizeBytes, Use_buffering = useBuffering });

    /// <summary>
    /// Factory for a plain 'queue' element
    /// </summary>
    public static ElementDefinitionBase GstQueue(QueueLeaky leaky, int? maxSizeBuffers = 0, TimeSpan? maxSizeTime = null, int? maxSizeBytes = 0, string? name = null) =>
        New("queue", name, parameters: new { Max_size_buffers = maxSizeBuffers ?? 0, Max_size_time = (ulong)(maxSizeTime ?? TimeSpan.FromSeconds(0)).TotalNanoseconds,
            Max_size_bytes = maxSizeBytes ?? 0, Leaky = (int)leaky });
}
