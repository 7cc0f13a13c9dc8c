// Replaces AsyncMqtt.Mqtt.MqttCredential of the AsyncMqtt client library (stub, written from its callers).
namespace AsyncMqtt.Mqtt;

public class MqttCredential
{
    public string? UserName { get; set; }

    public string? Password { get; set; }
}
