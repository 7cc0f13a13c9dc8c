using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// An element the caller already holds.
/// </summary>
public class GetElementByInstanceDefinition(Element element) : ElementDefinitionBase
{
    public Element Element { get; } = element;

    public override Element Get(Pipeline pipeline) => Element;
}
