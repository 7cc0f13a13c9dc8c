using Gst;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// An element made from a factory, its properties given as an anonymous object (or a bare Caps).
/// A null name lets GStreamer name the element.
/// </summary>
public class NewElementDefinition : ElementDefinitionBase
{
    public NewElementDefinition(string factoryName, string? name, object? parameters, List<SignalHandlerDefinition>? links)
    {
        FactoryName = factoryName;
        Name = name;
        Parameters = parameters;
        Links = links;
    }

    public string FactoryName { get; }

    public string? Name { get; }

    public object? Parameters { get; }

    public override Element Create(Pipeline pipeline) =>
        Name == null ? GstHelper.Create(FactoryName, Parameters) : GstHelper.Create(FactoryName, Name, Parameters);

    public override string ToString() => $"{FactoryName}('{Name ?? "unnamed"}')";
}
