using Gst;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// An element already in the pipeline, found by name.
/// </summary>
public class GetElementByNameDefinition(string name) : ElementDefinitionBase
{
    public string Name { get; } = name;

    public override Element? Get(Pipeline pipeline)
    {
        var element = (Element?)pipeline.GetChildByName(Name);
        // GetChildByName returns an added reference; the bin's own reference keeps the element.
        if (element != null)
            GstNativeMethods.gst_object_unref(element.Handle);
        return element;
    }

    public override string ToString() => $"existing '{Name}'";
}
