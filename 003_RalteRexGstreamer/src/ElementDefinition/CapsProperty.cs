namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// Element parameters holding only the "caps" property.
/// </summary>
public class CapsProperty<T>(T caps)
{
    public T Caps { get; } = caps;
}
