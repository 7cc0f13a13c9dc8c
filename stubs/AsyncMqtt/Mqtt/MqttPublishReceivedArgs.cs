// Replaces AsyncMqtt.Mqtt.MqttPublishReceivedArgs of the AsyncMqtt client library (stub).
namespace AsyncMqtt.Mqtt;

public class MqttPublishReceivedArgs(string topic, byte[] payload) : EventArgs
{
    public string Topic { get; } = topic;

    public byte[] Payload { get; } = payload;
}
