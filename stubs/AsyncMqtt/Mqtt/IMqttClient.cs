// Replaces AsyncMqtt.Mqtt.IMqttClient of the AsyncMqtt client library (stub, written from its callers).
namespace AsyncMqtt.Mqtt;

/// <summary>
/// An MQTT client whose operations report an MqttResultType instead of throwing.
/// </summary>
public interface IMqttClient : IDisposable
{
    bool IsConnected { get; }

    /// <summary>
    /// The configuration of the last Connect call.
    /// </summary>
    MqttClientConfiguration Configuration { get; }

    int MessagesSent { get; }

    int MessagesReceived { get; }

    /// <summary>
    /// Raised when an established connection ends, whether by Disconnect or by the network.
    /// </summary>
    event EventHandler ConnectionClosed;

    event EventHandler<MqttPublishReceivedArgs> PublishReceived;

    Task<MqttResultType> Connect(MqttClientConfiguration configuration, CancellationToken cancellationToken);

    Task Disconnect();

    Task<MqttResultType> Publish(string topic, byte[] payload, MqttQos qos, bool retain, CancellationToken cancellationToken);

    /// <summary>
    /// Starts the publish and returns Queued without waiting for it to finish.
    /// </summary>
    MqttResultType PublishForget(string topic, byte[] payload, MqttQos qos, bool retain);

    Task<MqttResultType> Subscribe(string topic, MqttQos qos, TimeSpan timeout, CancellationToken cancellationToken);
}
