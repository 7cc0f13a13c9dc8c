namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// Element parameters holding only a parser's "config-interval" property.
/// </summary>
public class ConfigIntervalProperty<T>(T configInterval)
{
    public T Config_interval { get; } = configInterval;
}
