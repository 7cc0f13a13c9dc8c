// Replaces AsyncMqtt.Mqtt.MqttWill of the AsyncMqtt client library (stub, written from its callers).
namespace AsyncMqtt.Mqtt;

/// <summary>
/// The last-will message the broker publishes when the client goes away without disconnecting.
/// </summary>
public class MqttWill(string topic, string message, MqttQos qos, bool retain)
{
    public string Topic { get; } = topic;

    public string Message { get; } = message;

    public MqttQos Qos { get; } = qos;

    public bool Retain { get; } = retain;
}
