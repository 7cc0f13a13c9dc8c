using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// An element made by the caller's factory, with events subscribed when it is made and
/// unsubscribed when its group is torn down.
/// </summary>
public class ElementFactoryDefinition<T>(Func<T> factory) : ElementDefinitionBase where T : Element
{
    private readonly List<(Action<T> Subscribe, Action<T> Unsubscribe)> _events = [];

    public ElementFactoryDefinition<T> AddEvent(Action<T> subscribe, Action<T> unsubscribe)
    {
        _events.Add((subscribe, unsubscribe));
        return this;
    }

    public override Element Create(Pipeline pipeline)
    {
        var element = factory();
        foreach (var (subscribe, _) in _events)
            subscribe(element);
        return element;
    }

    public override void UnsubscribeFromEvents(Element element)
    {
        foreach (var (_, unsubscribe) in _events)
            unsubscribe((T)element);
    }
}
