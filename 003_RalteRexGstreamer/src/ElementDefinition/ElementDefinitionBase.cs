using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// Describes one element of a chain that GstPlaybackBase links: either an element that already
/// exists in the pipeline (Get) or one that is made when the chain is linked (Create).
/// </summary>
public abstract class ElementDefinitionBase
{
    /// <summary>
    /// Signals connected on the element while its group is linked.
    /// </summary>
    public List<SignalHandlerDefinition>? Links { get; protected init; }

    /// <summary>
    /// The existing element this definition names, or null when it makes a new one.
    /// </summary>
    public virtual Element? Get(Pipeline pipeline) => null;

    /// <summary>
    /// Makes the element, or returns null when this definition only names an existing one.
    /// </summary>
    public virtual Element? Create(Pipeline pipeline) => null;

    /// <summary>
    /// Undoes the event subscriptions Create made on the element.
    /// </summary>
    public virtual void UnsubscribeFromEvents(Element element)
    {
    }
}
