using AsyncMqtt.Mqtt;

namespace Elmerio.Connection;

/// <summary>
/// Each call is meant to give its own client for the named tag type.
/// </summary>
public interface IMqttFactory
{
    /// <summary>
    /// Creates a mqtt connection for a specicif tag type
    /// </summary>
    /// <param name="tagName"></param>
    /// <returns></returns>
    IMqttClient Create(string tagName);
}
