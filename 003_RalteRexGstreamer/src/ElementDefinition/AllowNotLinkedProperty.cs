namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// Element parameters holding only a tee's "allow-not-linked" property.
/// </summary>
public class AllowNotLinkedProperty<T>(T allowNotLinked)
{
    public T Allow_not_linked { get; } = allowNotLinked;
}
