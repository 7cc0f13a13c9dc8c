namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// One linked chain: its definitions, the elements it made (and owns), every element in link
/// order, and the signals connected on them.
/// </summary>
public sealed class LinkedElements(
    IReadOnlyList<ElementDefinitionBase> definitions,
    IReadOnlyList<CreatedElement> created,
    IReadOnlyList<Gst.Element> linked,
    IReadOnlyList<ConnectedSignal> connectedSignals)
{
    public IReadOnlyList<ElementDefinitionBase> Definitions { get; } = definitions;

    public IReadOnlyList<CreatedElement> Created { get; } = created;

    public IReadOnlyList<Gst.Element> Linked { get; } = linked;

    public IReadOnlyList<ConnectedSignal> ConnectedSignals { get; } = connectedSignals;
}
