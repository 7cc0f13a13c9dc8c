// Replaces AsyncMqtt.Mqtt.MqttClientConfiguration of the AsyncMqtt client library (stub).
namespace AsyncMqtt.Mqtt;

public class MqttClientConfiguration
{
    public string Hostname { get; set; } = string.Empty;

    public int Port { get; set; }

    /// <summary>
    /// Keep-alive period in seconds.
    /// </summary>
    public int KeepAlive { get; set; }

    public MqttCredential? Credential { get; set; }

    public string? ClientId { get; set; }

    public MqttWill? LastWill { get; set; }
}
