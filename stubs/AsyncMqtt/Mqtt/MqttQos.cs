// Replaces AsyncMqtt.Mqtt.MqttQos of the AsyncMqtt client library (stub, written from its callers).
namespace AsyncMqtt.Mqtt;

public enum MqttQos
{
    AtMostOnce,
    AtLeastOnce,
    ExactlyOnce
}
