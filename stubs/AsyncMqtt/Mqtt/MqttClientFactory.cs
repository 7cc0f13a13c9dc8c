// Replaces AsyncMqtt.Mqtt.MqttClientFactory of the AsyncMqtt client library (stub).
namespace AsyncMqtt.Mqtt;

public static class MqttClientFactory
{
    /// <summary>
    /// A new client; the tag only names it in logs.
    /// </summary>
    public static IMqttClient Create(string tag) => new MqttNetClient();
}
